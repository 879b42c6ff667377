/*
 * Holds the ordered file list for the documents tab, the settings of each tool, and the commands
 * the view binds to. Files come in through AddFilesAsync from the picker or a drop; it skips
 * duplicates, counts pages off the UI thread and flags password-protected PDFs. Each tool method
 * checks its settings on the UI thread, copies them into locals and passes RunAsync a closure.
 * RunAsync sets IsBusy, asks for any needed passwords through UnlockAsync, resolves the output
 * folder, runs the closure on the thread pool and puts the returned text or the exception message
 * into Status. The view must set the hook delegates: when they are unset, messages are dropped,
 * and a missing password answer cancels the run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Documents;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Services;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// Drives the "Documents" tab. Every operation reads the original files and writes a new file next
/// to them (into a "Processed" folder by default) — nothing is ever changed in place, so a client's
/// scan can't be damaged by a mis-click.
///
/// Everything here works from a path on disk, so files can come from a drag-and-drop just as well
/// as from the file picker.
/// </summary>
public sealed class DocumentsViewModel : ObservableObject
{
    /// <summary>
    /// Order matters: Merge joins files in this order and Rename numbers them in this order. Every
    /// change here refreshes IsEmpty, OutputFolderText and the rename preview through the handler
    /// set in the constructor.
    /// </summary>
    public ObservableCollection<DocItem> Items { get; } = new();

    private DocItem? _selected;
    private bool _isBusy;
    /// <summary>
    /// Stays null until ChooseOutput sets it. While it is null, output goes to a "Processed" folder
    /// beside whichever item is currently first in the list.
    /// </summary>
    private string? _outputFolder;
    private string _status = "Drop PDFs onto this tab, then pick a tool on the right. Your originals are never changed.";

    // Tool settings.
    private string _mergeName = "Merged.pdf";
    private bool _splitByRanges = true;
    /// <summary>
    /// Sample text only; PageRanges.TryParseGroups reads it when Split runs, checking it against
    /// the selected file's page count.
    /// </summary>
    private string _splitRanges = "1-3, 5, 8-";
    private int _splitEveryN = 10;
    private string _batesPrefix = "";
    private string _batesSuffix = "";
    private int _batesDigits = 6;
    private long _batesStart = 1;
    private string _watermarkText = "CONFIDENTIAL";
    /// <summary>
    /// Passed unchanged to RenamePlanner together with RenameStart and today's date; the
    /// placeholders are interpreted there.
    /// </summary>
    private string _renamePattern = "{n:000}_{name}";
    private long _renameStart = 1;
    private string _renamePreview = "";

    /// <summary>Hooks the view wires up to its own dialogs and message boxes.</summary>
    public Action<string>? ShowMessage { get; set; }
    /// <summary>
    /// PickFiles returns the chosen paths, and a null or empty array adds nothing. PickFolder's
    /// null or blank answer is ignored. AskPassword gets the file name and whether the last try
    /// failed; returning null cancels the whole run.
    /// </summary>
    public Func<string[]>? PickFiles { get; set; }
    public Func<string?>? PickFolder { get; set; }
    public Func<string, bool, string?>? AskPassword { get; set; }

    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// Split and Pages act only on this item and need it to be a PDF; Remove and Move also act on
    /// it.
    /// </summary>
    public DocItem? Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Where results are written. Defaults to a "Processed" folder next to the files.</summary>
    public string OutputFolderText
        => _outputFolder ?? (Items.Count > 0
            ? Path.Combine(Path.GetDirectoryName(Items[0].FilePath) ?? "", "Processed")
            : "A \"Processed\" folder next to your files");

    /// <summary>
    /// Reads Items[0], so it needs a chosen folder or a non-empty list; every caller makes sure of
    /// one of these first. Example: first item C:\Scans\a.pdf gives C:\Scans\Processed; a null
    /// directory gives the relative path "Processed".
    /// </summary>
    private string ResolveOutputFolder()
        => _outputFolder ?? Path.Combine(Path.GetDirectoryName(Items[0].FilePath) ?? "", "Processed");

    /// <summary>
    /// Set only after a successful run. OpenOutput prefers it because the chosen folder or the
    /// first item may have changed since that run.
    /// </summary>
    private string? LastOutputFolder { get; set; }

    // ---- Merge -----------------------------------------------------------

    public string MergeName
    {
        get => _mergeName;
        // Null becomes empty; MergeAsync then falls back to Merged.pdf.
        set => SetProperty(ref _mergeName, value ?? "");
    }

    // ---- Split -----------------------------------------------------------

    /// <summary>True to cut at the page ranges typed; false to break every N pages.</summary>
    public bool SplitByRanges
    {
        get => _splitByRanges;
        // SplitByEvery is the inverse of the same field, so a real change must notify it as well.
        set { if (SetProperty(ref _splitByRanges, value)) OnPropertyChanged(nameof(SplitByEvery)); }
    }

    public bool SplitByEvery
    {
        get => !_splitByRanges;
        // Writes through SplitByRanges so that both properties raise their notifications.
        set => SplitByRanges = !value;
    }

    public string SplitRanges
    {
        get => _splitRanges;
        set => SetProperty(ref _splitRanges, value ?? "");
    }

    public int SplitEveryN
    {
        get => _splitEveryN;
        // Not range-checked here; SplitAsync rejects values below 1, but only in every-N mode.
        set => SetProperty(ref _splitEveryN, value);
    }

    // ---- Bates numbers -----------------------------------------------------

    public string BatesPrefix
    {
        get => _batesPrefix;
        set => SetProperty(ref _batesPrefix, value ?? "");
    }

    public string BatesSuffix
    {
        get => _batesSuffix;
        set => SetProperty(ref _batesSuffix, value ?? "");
    }

    public int BatesDigits
    {
        get => _batesDigits;
        // Passed to BatesFormatter without any check here.
        set => SetProperty(ref _batesDigits, value);
    }

    public long BatesStart
    {
        get => _batesStart;
        // Negative values are allowed here and rejected by BatesAsync.
        set => SetProperty(ref _batesStart, value);
    }

    // ---- Watermark -------------------------------------------------------

    public string WatermarkText
    {
        get => _watermarkText;
        set => SetProperty(ref _watermarkText, value ?? "");
    }

    // ---- Rename ----------------------------------------------------------

    public string RenamePattern
    {
        get => _renamePattern;
        // SetProperty returns true only on a real change, so the preview is rebuilt only when the
        // pattern differs.
        set { if (SetProperty(ref _renamePattern, value ?? "")) UpdateRenamePreview(); }
    }

    public long RenameStart
    {
        get => _renameStart;
        set { if (SetProperty(ref _renameStart, value)) UpdateRenamePreview(); }
    }

    public string RenamePreview
    {
        get => _renamePreview;
        private set => SetProperty(ref _renamePreview, value);
    }

    // ---- Pages -----------------------------------------------------------

    private int _pageActionIndex;
    private string _pagesSpec = "";

    /// <summary>
    /// PagesAsync, PagesHint, PagesNeedList and PagesNeedRotation match these entries by index, so
    /// reordering them means changing those numbers too.
    /// </summary>
    public IReadOnlyList<string> PageActions { get; } = new[]
    {
        "Keep these pages, in this order",
        "Delete these pages",
        "Reverse the page order",
        "Rotate these pages",
    };

    /// <summary>
    /// PagesAsync maps index 0, 1 and 2 to 90, 180 and 270 degrees, in this order.
    /// </summary>
    public IReadOnlyList<string> RotateChoices { get; } = new[]
    {
        "Right (clockwise 90°)",
        "Upside down (180°)",
        "Left (counter-clockwise 90°)",
    };

    public int PageActionIndex
    {
        get => _pageActionIndex;
        set
        {
            // Dependent properties are notified only when the index actually changes.
            if (!SetProperty(ref _pageActionIndex, value)) return;
            OnPropertyChanged(nameof(PagesNeedList));
            OnPropertyChanged(nameof(PagesNeedRotation));
            OnPropertyChanged(nameof(PagesHint));
        }
    }

    /// <summary>Reversing needs no list of pages, so that part of the form hides then.</summary>
    public bool PagesNeedList => PageActionIndex != 2;

    public bool PagesNeedRotation => PageActionIndex == 3;

    /// <summary>
    /// Index 2 and any out-of-range index fall to the default arm and get the reverse text.
    /// </summary>
    public string PagesHint => PageActionIndex switch
    {
        0 => "Type the pages in the order you want them, for example 3, 1, 2, 5-7. Pages you leave out are dropped, and a page can be repeated.",
        1 => "Type the pages to remove, for example 2, 4-6.",
        3 => "Type the pages to turn, for example 2, 4-6. Leave it empty to turn every page.",
        _ => "Puts the last page first and the first page last.",
    };

    public string PagesSpec
    {
        get => _pagesSpec;
        set => SetProperty(ref _pagesSpec, value ?? "");
    }

    private int _rotateIndex;

    public int RotateIndex
    {
        get => _rotateIndex;
        set => SetProperty(ref _rotateIndex, value);
    }

    // ---- Compress --------------------------------------------------------

    private int _compressIndex;

    /// <summary>
    /// CompressAsync maps index 1 to Smallest and every other value to Smaller.
    /// </summary>
    public IReadOnlyList<string> CompressLevels { get; } = new[]
    {
        "Smaller (still good for reading and printing)",
        "Smallest (pictures get noticeably softer)",
    };

    public int CompressIndex
    {
        get => _compressIndex;
        set => SetProperty(ref _compressIndex, value);
    }

    // ---- Commands --------------------------------------------------------

    public ICommand AddFilesCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand ChooseOutputCommand { get; }
    public ICommand OpenOutputCommand { get; }

    public ICommand MergeCommand { get; }
    public ICommand SplitCommand { get; }
    public ICommand BatesCommand { get; }
    public ICommand WatermarkCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand PagesCommand { get; }
    public ICommand CompressCommand { get; }

    public DocumentsViewModel()
    {
        // Fires for add, remove, move and clear, so the derived properties stay current for every
        // kind of list change.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(OutputFolderText));
            UpdateRenamePreview();
        };

        // All tool commands are gated on !IsBusy, and RunAsync checks IsBusy again before it
        // starts.
        AddFilesCommand = new RelayCommand(async () => await AddFilesFromDialogAsync(), () => !IsBusy);
        // Removing forgets the file's password, which a tool still running on it would need.
        RemoveCommand = new RelayCommand(RemoveSelected, () => Selected is not null && !IsBusy);
        ClearCommand = new RelayCommand(() => Items.Clear(), () => Items.Count > 0 && !IsBusy);
        MoveUpCommand = new RelayCommand(() => Move(-1), () => Selected is not null);
        MoveDownCommand = new RelayCommand(() => Move(1), () => Selected is not null);
        // A null condition leaves these two commands enabled at all times.
        ChooseOutputCommand = new RelayCommand(ChooseOutput, null);
        OpenOutputCommand = new RelayCommand(OpenOutput, null);

        MergeCommand = new RelayCommand(async () => await MergeAsync(), () => !IsBusy);
        SplitCommand = new RelayCommand(async () => await SplitAsync(), () => !IsBusy);
        BatesCommand = new RelayCommand(async () => await BatesAsync(), () => !IsBusy);
        WatermarkCommand = new RelayCommand(async () => await WatermarkAsync(), () => !IsBusy);
        RenameCommand = new RelayCommand(async () => await RenameAsync(), () => !IsBusy);
        PagesCommand = new RelayCommand(async () => await PagesAsync(), () => !IsBusy);
        CompressCommand = new RelayCommand(async () => await CompressAsync(), () => !IsBusy);

        // Fills the preview before any file is added, which shows the "Add files" hint.
        UpdateRenamePreview();
    }

    // ---- Collecting files -------------------------------------------------

    private async Task AddFilesFromDialogAsync()
    {
        // With PickFiles unset, picked is null and nothing happens.
        var picked = PickFiles?.Invoke();
        if (picked is { Length: > 0 }) await AddFilesAsync(picked);
    }

    /// <summary>Adds files and folders (a folder adds its files, non-recursive). Links, not copies.</summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        // Ignored while a run is in progress, so the list can't change under a running tool.
        if (IsBusy) return;

        // Comparison ignores case, so C:\a.pdf and c:\A.PDF count as one file. Because Add also
        // records each new path, repeats within the same batch are skipped as well.
        var known = new HashSet<string>(Items.Select(i => i.FilePath), StringComparer.OrdinalIgnoreCase);
        var added = new List<DocItem>();

        foreach (var path in ExpandPaths(paths))
        {
            if (!known.Add(path)) continue; // already in the list
            // Items appear at once; Pages and IsLocked are filled in after the background count.
            var item = new DocItem(path);
            Items.Add(item);
            added.Add(item);
        }

        // When every path was a duplicate or missing, Status and IsBusy are left as they were.
        if (added.Count == 0) return;

        IsBusy = true;
        Status = $"Reading {added.Count} file(s)…";
        try
        {
            // Reading a page count opens the whole PDF, which can be slow for a big scan — off the UI thread.
            var counts = await Task.Run(() => added.Select(i => i.IsPdf ? TryCountPages(i.FilePath) : (null, false)).ToList());
            // Runs on the UI thread after the await, so bound items are updated there.
            for (int i = 0; i < added.Count; i++)
            {
                added[i].Pages = counts[i].Item1;
                added[i].IsLocked = counts[i].Item2;
            }

            // Locked and unreadable files have no page count and add 0 to the total.
            var totalPages = Items.Sum(i => i.Pages ?? 0);
            var locked = Items.Count(i => i.IsLocked);
            Status = $"{Items.Count} file(s), {totalPages} pages. Pick a tool on the right."
                + (locked > 0 ? $" {locked} file(s) are password-protected: you'll be asked for the password when you use a tool." : "");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns (count, false) when the file opens, (null, true) when it needs a password, and
    /// (null, false) on any other failure, so an unreadable file just shows no count.
    /// </summary>
    private static (int?, bool) TryCountPages(string path)
    {
        try { return (PdfService.GetPageCount(path), false); }
        catch (PdfPasswordException) { return (null, true); }
        catch { return (null, false); }
    }

    /// <summary>
    /// A folder yields its direct files sorted by full path, ignoring case; a path that is neither
    /// a file nor a folder is dropped without notice. Non-PDF files are included, and IsPdf decides
    /// their handling later.
    /// </summary>
    private static IEnumerable<string> ExpandPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    yield return file;
            }
            else if (File.Exists(path))
            {
                yield return path;
            }
        }
    }

    private void RemoveSelected()
    {
        // Does nothing when no item is selected.
        if (Selected is null) return;
        // This PDF won't be worked on anymore, so forget its password.
        PdfService.ForgetPassword(Selected.FilePath);
        Items.Remove(Selected);
    }

    /// <summary>
    /// Direction -1 moves the item up and +1 moves it down. Example: the item at index 0 moving up
    /// targets -1, so nothing happens.
    /// </summary>
    private void Move(int direction)
    {
        var item = Selected;
        if (item is null) return;
        var index = Items.IndexOf(item);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= Items.Count) return;
        Items.Move(index, target); // one event, so the selection survives the move
        Selected = item;
    }

    private void ChooseOutput()
    {
        var folder = PickFolder?.Invoke();
        if (string.IsNullOrWhiteSpace(folder)) return;
        // Kept until another folder is picked; nothing here resets it to the default.
        _outputFolder = folder;
        OnPropertyChanged(nameof(OutputFolderText));
    }

    private void OpenOutput()
    {
        // Uses the last run's folder first; otherwise it computes a folder only when that can't
        // fail on an empty list.
        var folder = LastOutputFolder
            ?? (Items.Count > 0 || _outputFolder is not null ? ResolveOutputFolder() : null);
        if (folder is null || !Directory.Exists(folder))
        {
            ShowMessage?.Invoke("There's no output folder yet. Run a tool first and it will be created.");
            return;
        }
        // UseShellExecute lets the shell open the folder in the file manager.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns only the PDF items, in list order. Non-PDF items are left out without notice, and
    /// null is returned after the message when there are too few.
    /// </summary>
    private List<string>? RequirePdfs(int minimum, string needMessage)
    {
        var pdfs = Items.Where(i => i.IsPdf).Select(i => i.FilePath).ToList();
        if (pdfs.Count < minimum) { ShowMessage?.Invoke(needMessage); return null; }
        return pdfs;
    }

    // ---- The tools --------------------------------------------------------

    private async Task MergeAsync()
    {
        var pdfs = RequirePdfs(2, "Add at least two PDFs to merge. They're joined in the order shown in the list.");
        if (pdfs is null) return;

        // GetFileName removes any folder part typed in, so the file stays in the output folder.
        // Example: "..\Report" becomes "Report", then "Report.pdf".
        var name = Path.GetFileName(MergeName.Trim());
        if (name.Length == 0) name = "Merged.pdf";
        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";

        await RunAsync("Merging", pdfs, folder =>
        {
            // The name comes back from UniquePath, so the message reports the file that was
            // actually written.
            var target = PdfService.UniquePath(folder, name);
            var pages = PdfService.Merge(pdfs, target);
            return $"Merged {pdfs.Count} files ({pages} pages) into {Path.GetFileName(target)}.";
        });
    }

    private async Task SplitAsync()
    {
        if (Selected is not { IsPdf: true } doc)
        {
            ShowMessage?.Invoke("Select the PDF you want to split in the list first.");
            return;
        }

        // Settings are copied to locals before the background run, so edits made during the run
        // don't affect it.
        var byRanges = SplitByRanges;
        var ranges = SplitRanges;
        var everyN = SplitEveryN;
        if (!byRanges && everyN < 1)
        {
            ShowMessage?.Invoke("Pages per file must be at least 1.");
            return;
        }

        await RunAsync("Splitting", new[] { doc.FilePath }, folder =>
        {
            // The page count is read inside the run, after UnlockAsync, because a locked file
            // can't be counted earlier.
            var pages = PdfService.GetPageCount(doc.FilePath);
            List<List<int>> groups;
            if (byRanges)
            {
                // A parse error is thrown, and RunAsync shows its text to the user.
                if (!PageRanges.TryParseGroups(ranges, pages, out groups, out var error))
                    throw new InvalidOperationException(error);
            }
            else
            {
                groups = PageRanges.EveryN(everyN, pages);
            }

            var written = PdfService.Split(doc.FilePath, groups, folder);
            return $"Split {doc.Name} into {written.Count} file(s).";
        });
    }

    private async Task BatesAsync()
    {
        var pdfs = RequirePdfs(1, "Add the PDFs you want to number first.");
        if (pdfs is null) return;

        // Built on the UI thread from the current settings and then captured by the closure.
        var format = new BatesFormatter(BatesPrefix, BatesSuffix, BatesDigits);
        var start = BatesStart;
        if (start < 0) { ShowMessage?.Invoke("The starting number can't be negative."); return; }

        await RunAsync("Stamping Bates numbers", pdfs, folder =>
        {
            var (outputs, last) = PdfService.StampBates(pdfs, folder, format, start);
            // The message labels last - 1 as the final stamp, so StampBates's second result is
            // taken as the next unused number. Example: start 1 and last 11 show the labels for 1
            // to 10.
            return $"Stamped {outputs.Count} file(s): {format.Label(start)} to {format.Label(last - 1)}.";
        });
    }

    private async Task WatermarkAsync()
    {
        var pdfs = RequirePdfs(1, "Add the PDFs you want to watermark first.");
        if (pdfs is null) return;

        // The text is trimmed, so whitespace alone counts as empty.
        var text = WatermarkText.Trim();
        if (text.Length == 0) { ShowMessage?.Invoke("Enter the watermark text, for example CONFIDENTIAL."); return; }

        await RunAsync("Adding watermark", pdfs, folder =>
        {
            var outputs = PdfService.Watermark(pdfs, folder, text);
            return $"Watermarked {outputs.Count} file(s) with \"{text}\".";
        });
    }

    private async Task RenameAsync()
    {
        if (Items.Count == 0) { ShowMessage?.Invoke("Add the files you want to rename first."); return; }

        // Uses the same call as UpdateRenamePreview, so the copies get the names shown in the
        // preview. Non-PDF files are renamed too.
        var plan = RenamePlanner.Plan(Items.Select(i => i.FilePath).ToList(), RenamePattern, RenameStart, DateTime.Today);

        // No inputs are passed because the files are copied unchanged, so UnlockAsync never asks
        // for a password here.
        await RunAsync("Copying with new names", Array.Empty<string>(), folder =>
        {
            // Created here because this tool writes with File.Copy directly rather than through
            // PdfService.
            Directory.CreateDirectory(folder);
            foreach (var item in plan)
                File.Copy(item.SourcePath, PdfService.UniquePath(folder, item.NewName));
            return $"Copied {plan.Count} file(s) with new names. The originals are untouched.";
        });
    }

    private async Task PagesAsync()
    {
        if (Selected is not { IsPdf: true } doc)
        {
            ShowMessage?.Invoke("Select the PDF you want to change in the list first.");
            return;
        }

        var action = PageActionIndex;
        var spec = PagesSpec;
        // Clamp keeps the index in range. Example: -1 gives 90 and 5 gives 270.
        var degrees = new[] { 90, 180, 270 }[Math.Clamp(RotateIndex, 0, 2)];

        await RunAsync("Changing pages", new[] { doc.FilePath }, folder =>
        {
            var pages = PdfService.GetPageCount(doc.FilePath);

            // Action numbers match the order of PageActions.
            if (action == 0)
            {
                // Reorder by page number: "3, 1, 2" puts page 3 first. Each number is one output
                // position, so pages can repeat and pages left out are dropped.
                if (!PageSelection.TryParseOrder(spec, pages, out var order, out var error))
                    throw new InvalidOperationException(error);
                var reordered = PdfService.ReorderPages(doc.FilePath, order, folder, "reordered");
                return $"Wrote {Path.GetFileName(reordered)} with {order.Count} page(s). The original is untouched.";
            }

            if (action == 1)
            {
                if (!PageSelection.TryParseSet(spec, pages, allowEmpty: false, out var remove, out var error))
                    throw new InvalidOperationException(error);
                // Turns the set of pages to remove into the list of pages to keep; a failure here
                // is thrown like a parse error.
                if (!PageSelection.TryKeepAfterDelete(remove, pages, out var keep, out error))
                    throw new InvalidOperationException(error);
                var reordered = PdfService.ReorderPages(doc.FilePath, keep, folder, "pages removed");
                return $"Removed {remove.Count} page(s). {Path.GetFileName(reordered)} has {keep.Count} left. The original is untouched.";
            }

            if (action == 2)
            {
                // Builds a reversed page list and sends it through the same ReorderPages call;
                // PagesSpec is ignored.
                var output = PdfService.ReorderPages(doc.FilePath, PageSelection.Reverse(pages), folder, "reversed");
                return $"Wrote {Path.GetFileName(output)} with the pages in reverse order. The original is untouched.";
            }

            // Any action other than 0, 1 or 2 reaches rotation.
            if (!PageSelection.TryParseSet(spec, pages, allowEmpty: true, out var turn, out var turnError))
                throw new InvalidOperationException(turnError);
            var rotated = PdfService.RotatePages(doc.FilePath, turn, degrees, folder);
            // An empty set means every page, so the reported count is the file's page count.
            var count = turn.Count == 0 ? pages : turn.Count;
            return $"Turned {count} page(s). Wrote {Path.GetFileName(rotated)}. The original is untouched.";
        });
    }

    private async Task CompressAsync()
    {
        var pdfs = RequirePdfs(1, "Add the PDFs you want to make smaller first.");
        if (pdfs is null) return;

        // The level is fixed on the UI thread before the run starts.
        var level = CompressIndex == 1 ? CompressLevel.Smallest : CompressLevel.Smaller;
        var settings = ImageShrink.For(level);

        await RunAsync("Making files smaller", pdfs, folder =>
        {
            long before = 0, after = 0;
            int shrunk = 0, skipped = 0;
            foreach (var pdf in pdfs)
            {
                var outcome = PdfService.Compress(pdf, settings, folder);
                before += outcome.BytesBefore;
                // A null OutputPath means the file was skipped. Its original size counts in both
                // totals, so the saving covers the whole set. Example: two 10 MB files, one shrunk
                // to 4 MB, give 20 MB before and 14 MB after.
                if (outcome.OutputPath is null)
                {
                    skipped++;
                    after += outcome.BytesBefore;
                }
                else
                {
                    shrunk++;
                    after += outcome.BytesAfter;
                }
            }

            // When every file was skipped, a separate message replaces the saving figures.
            if (shrunk == 0)
                return "None of these PDFs could be made meaningfully smaller. They may be mostly text, or their pictures are of a kind this tool leaves alone.";

            return $"Made {shrunk} smaller file(s). {ImageShrink.DescribeSaving(before, after)} in total."
                 + (skipped > 0 ? $" {skipped} file(s) had nothing worth shrinking and were skipped." : "")
                 + " The originals are untouched.";
        });
    }

    // ---- Running a tool ----------------------------------------------------

    private async Task RunAsync(string label, IReadOnlyCollection<string> inputs, Func<string, string> work)
    {
        // A second call during a run returns silently.
        if (IsBusy) return;
        IsBusy = true;
        Status = label + "…";
        try
        {
            // Unlock encrypted PDFs before handing the set to the tool: cancelling the password
            // prompt stops the run, rather than failing mid-merge.
            if (!await UnlockAsync(inputs))
            {
                Status = "Cancelled. Nothing was changed.";
                return;
            }
            // Resolved on the UI thread after unlocking; the closure receives it as an argument
            // and doesn't read view model state.
            var folder = ResolveOutputFolder();
            // The work runs on the thread pool. Its exceptions come back at this await and are
            // caught below.
            var message = await Task.Run(() => work(folder));
            // Set only when the work finishes without an exception.
            LastOutputFolder = folder;
            Status = message;
        }
        catch (Exception ex)
        {
            Status = "That didn't work. See the message for details.";
            // The exception's own text is shown as it stands.
            ShowMessage?.Invoke(ex.Message);
        }
        finally
        {
            // Cleared in every case: success, cancellation and error.
            IsBusy = false;
        }
    }

    /// <summary>Asks for the password of each selected PDF that's encrypted, until each opens.</summary>
    private async Task<bool> UnlockAsync(IReadOnlyCollection<string> inputs)
    {
        // Only items flagged as locked and part of this run's inputs are checked, matched ignoring
        // case like the list itself.
        var locked = Items.Where(i => i.IsLocked && inputs.Contains(i.FilePath, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var item in locked)
        {
            var wasWrong = false;
            while (true)
            {
                try
                {
                    // Opening the file tests the remembered password; on success it also fills in
                    // the page count.
                    var pages = await Task.Run(() => PdfService.GetPageCount(item.FilePath));
                    item.Pages = pages;
                    item.IsLocked = false;
                    break;
                }
                catch (PdfPasswordException ex)
                {
                    // The wrong-password flag is true from the second prompt onward, or whenever
                    // the exception reports a wrong password.
                    var entered = AskPassword?.Invoke(item.Name, wasWrong || ex.WrongPassword);
                    if (entered is null) return false;
                    // Stored with PdfService for this path, then the loop tries to open the file
                    // again.
                    PdfService.RememberPassword(item.FilePath, entered);
                    wasWrong = true;
                }
                catch
                {
                    // Any other error ends the loop for this file only, and its locked flag stays
                    // as it was.
                    break; // unreadable; the tool itself will report it
                }
            }
        }
        // Reached once every locked input has opened or been given up on.
        return true;
    }

    // ---- The preview ------------------------------------------------------

    private void UpdateRenamePreview()
    {
        // An empty list shows a hint instead of a plan.
        if (Items.Count == 0)
        {
            RenamePreview = "Add files to see how they'll be renamed.";
            return;
        }

        var plan = RenamePlanner.Plan(Items.Select(i => i.FilePath).ToList(), RenamePattern, RenameStart, DateTime.Today);
        // Only the first five entries are shown. Example: eight files give five lines plus "…and 3
        // more".
        var lines = plan.Take(5).Select(p => Path.GetFileName(p.SourcePath) + "  →  " + p.NewName).ToList();
        if (plan.Count > 5) lines.Add($"…and {plan.Count - 5} more");
        RenamePreview = string.Join(Environment.NewLine, lines);
    }
}
