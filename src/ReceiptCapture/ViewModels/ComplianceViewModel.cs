/*
 * Drives the compliance check screen: files and folders go into Items, ScanAsync takes them in
 * order through the redaction service's page scan and ComplianceScanner to give each one a
 * DocumentScanResult, and those results become the ScanReport that SaveReport writes as HTML or
 * CSV. CleanAsync then takes the scanned files that showed hidden content and writes a copy of
 * each into a chosen folder, through HiddenContentCleaner for Word files or by rebuilding a PDF
 * from page pictures. It inspects every copy again and saves a CSV log beside them. Scanning and
 * cleaning share IsBusy and the one _cts, so only one run happens at a time, and Cancel stops it
 * between files. The view supplies every dialog through the delegate properties; an unset picker,
 * Confirm or AskPassword acts as if the user cancelled.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.HiddenContent;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Core.Redaction;
using ReceiptCapture.Core.Storage;
using ReceiptCapture.Services;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// The whole Compliance Check screen.
///
/// One file at a time, in the order they were added. Each file is checked
/// against the chosen profile before the next one is started.
///
/// Scanning never changes the original, and a file that could not be scanned
/// is reported as a name and a reason rather than a row that was never looked at.
/// </summary>
public sealed class ComplianceViewModel : ObservableObject
{
    /// <summary>
    /// Page limit handed to every _service.ScanAsync call, both when scanning and when rebuilding a
    /// PDF, so both read a file the same way.
    /// </summary>
    private const int MaxPages = 150;
    /// <summary>
    /// Upper bound on Items; TryAdd and AddFiles stop adding at this count and tell the user that
    /// the rest were left out.
    /// </summary>
    private const int MaxFiles = 2000;

    /// <summary>
    /// Reads pages for both the scan and the PDF rebuild, and turns pages into JPEG bytes during
    /// the rebuild.
    /// </summary>
    private readonly IRedactionService _service;
    private ScanFileItem? _selected;
    private bool _isBusy;
    private ScanReport? _report;
    /// <summary>
    /// Exists only while a scan or a clean is running: created at the start, cancelled by
    /// StopRequested, then disposed and set to null in the run's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Never null, because SelectedProfile ignores a null value.
    /// </summary>
    private ComplianceProfile _profile = ComplianceProfiles.Hipaa;
    private string _status = "Add files or a folder, choose what to check them against, then press Scan files. Your originals are never changed.";
    /// <summary>
    /// Never null, because the setter turns null into an empty string, so the Split in ScanAsync
    /// always has a string to work on.
    /// </summary>
    private string _customTermsText = "";
    private bool _includeSubfolders = true;
    private bool _checkHiddenContent = true;
    /// <summary>
    /// These flags are copied into a CleanOptions only when a clean starts, so changing them during
    /// a clean has no effect on that clean.
    /// </summary>
    private bool _cleanProperties = true;
    private bool _cleanComments = true;
    private bool _cleanTracked = true;
    private bool _cleanHiddenText = true;
    private bool _cleanAttachments = true;
    private bool _cleanPreviews = true;
    private bool _cleanPictures = true;
    /// <summary>
    /// Read once per page inside RebuildPdfAsync; it is not part of CleanOptions.
    /// </summary>
    private bool _keepPdfSearchable = true;

    /// <summary>
    /// Each file's result lives on its ScanFileItem; the Result property is set by the scan and
    /// cleared by a profile change.
    /// </summary>
    public ObservableCollection<ScanFileItem> Items { get; } = new();
    /// <summary>
    /// Findings and HiddenItems only ever mirror the selected file's result, and RefreshFindings
    /// rebuilds them from scratch.
    /// </summary>
    public ObservableCollection<Finding> Findings { get; } = new();
    public ObservableCollection<HiddenItem> HiddenItems { get; } = new();

    public ComplianceViewModel(IRedactionService service)
    {
        _service = service;

        // Runs on every add, remove and clear, including once for each file TryAdd adds. Dropping
        // the report disables Save report until the next scan.
        Items.CollectionChanged += (_, _) =>
        {
            // The results are for the files as they were. Change the list and
            // every one of them needs checking again.
            _report = null;
            OnPropertyChanged(nameof(IsEmpty));
        };

        // A cancelled or missing picker gives an empty array, so AddFiles adds nothing but still
        // refreshes the status when the list has files.
        AddFilesCommand = new RelayCommand(() => AddFiles(PickFiles?.Invoke() ?? Array.Empty<string>()), () => !IsBusy);
        AddFolderCommand = new RelayCommand(() =>
        {
            var folder = PickFolder?.Invoke("Choose a folder to check");
            // The folder goes in as a one-item path list; AddFiles spots it with Directory.Exists
            // and walks it.
            if (!string.IsNullOrWhiteSpace(folder)) AddFiles(new[] { folder });
        }, () => !IsBusy);
        RemoveCommand = new RelayCommand(RemoveSelected, () => Selected is not null && !IsBusy);
        // Clearing raises CollectionChanged, which drops the report, and the null selection
        // empties the two finding lists.
        ClearCommand = new RelayCommand(() => { Items.Clear(); Selected = null; }, () => Items.Count > 0 && !IsBusy);
        // Enabled only with files and no run going; ScanAsync checks the same two things again
        // itself.
        ScanCommand = new RelayCommand(async () => await ScanAsync(), () => Items.Count > 0 && !IsBusy);
        CancelCommand = new RelayCommand(StopRequested, () => IsBusy);
        SaveReportCommand = new RelayCommand(SaveReport, () => _report is not null && !IsBusy);
        // Uses the same test as CleanAsync's target list, so the button is enabled only when at
        // least one file will be cleaned.
        CleanCommand = new RelayCommand(async () => await CleanAsync(), () => !IsBusy && HasHiddenContentToClean);
    }

    /// <summary>Shown plainly, like every other message in the app.</summary>
    public Action<string>? ShowMessage { get; set; }
    /// <summary>Returns the chosen files, or <c>null</c> if the user cancelled.</summary>
    public Func<string[]?>? PickFiles { get; set; }
    /// <summary>Returns a folder path, or <c>null</c> if the user cancelled.</summary>
    public Func<string, string?>? PickFolder { get; set; }
    /// <summary>Returns a save path for the report, or <c>null</c> if cancelled.</summary>
    public Func<string, string?>? PickSavePath { get; set; }
    /// <summary>Asks the given question; true when the user agrees.</summary>
    public Func<string, bool>? Confirm { get; set; }
    /// <summary>
    /// Asks for the password of a protected file. Returns <c>null</c> to leave
    /// that file out: a protected file is skipped and named, never scanned
    /// against a guess.
    /// </summary>
    public Func<string, bool, string?>? AskPassword { get; set; }

    /// <summary>
    /// Raised from the Items.CollectionChanged handler, because a computed property gets no change
    /// notice of its own.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    // ---- The check ----

    public IReadOnlyList<ComplianceProfile> Profiles => ComplianceProfiles.All;

    /// <summary>
    /// Setting the same profile again does nothing, because SetProperty returns false, so earlier
    /// results survive a repeated pick.
    /// </summary>
    public ComplianceProfile SelectedProfile
    {
        get => _profile;
        set
        {
            if (value is null || !SetProperty(ref _profile, value)) return;
            OnPropertyChanged(nameof(ProfileSummary));
            OnPropertyChanged(nameof(LooksForText));
            OnPropertyChanged(nameof(CannotFindText));

            // The old results were for the other set of rules, so they are
            // cleared rather than shown as if they still meant something.
            if (Items.Any(i => i.Result is not null))
            {
                // Every file goes back to not scanned, and RefreshFindings then empties the lists
                // shown for the selected file.
                foreach (var file in Items) file.Result = null;
                _report = null;
                RefreshFindings();
                Status = "You changed what to check, so the earlier results were cleared. Press Scan files to check again.";
            }
        }
    }

    /// <summary>The profile's own description, edited there rather than here.</summary>
    public string ProfileSummary => _profile.Summary;

    /// <summary>What the profile actually looks for in the text.</summary>
    public string LooksForText => string.Join("\n", _profile.Checks.Select(c => "• " + c.Explanation));

    /// <summary>
    /// What the profile does not claim to catch.
    /// </summary>
    public string CannotFindText => string.Join("\n", _profile.NotChecked.Select(n => "• " + n));

    /// <summary>
    /// Extra things to look for, one per line.
    /// </summary>
    public string CustomTermsText
    {
        get => _customTermsText;
        set => SetProperty(ref _customTermsText, value ?? "");
    }

    public bool IncludeSubfolders
    {
        get => _includeSubfolders;
        set => SetProperty(ref _includeSubfolders, value);
    }

    public bool CheckHiddenContent
    {
        get => _checkHiddenContent;
        set => SetProperty(ref _checkHiddenContent, value);
    }

    // ---- What the clean copies have cleaned out ----
    //
    // What you choose here is which kinds of hidden content are removed from
    // the clean copies of Word files.

    public bool CleanProperties { get => _cleanProperties; set => SetProperty(ref _cleanProperties, value); }
    public bool CleanComments { get => _cleanComments; set => SetProperty(ref _cleanComments, value); }
    public bool CleanTrackedChanges { get => _cleanTracked; set => SetProperty(ref _cleanTracked, value); }
    public bool CleanHiddenText { get => _cleanHiddenText; set => SetProperty(ref _cleanHiddenText, value); }
    public bool CleanAttachments { get => _cleanAttachments; set => SetProperty(ref _cleanAttachments, value); }
    public bool CleanPreviews { get => _cleanPreviews; set => SetProperty(ref _cleanPreviews, value); }
    public bool CleanPictures { get => _cleanPictures; set => SetProperty(ref _cleanPictures, value); }

    public bool KeepPdfSearchable { get => _keepPdfSearchable; set => SetProperty(ref _keepPdfSearchable, value); }

    /// <summary>
    /// The finding lists are rebuilt only when the selection really changes.
    /// </summary>
    public ScanFileItem? Selected
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value)) RefreshFindings();
        }
    }

    /// <summary>
    /// Three states: nothing selected, selected but with no result yet, or the result's status text
    /// in lower case after the file's name.
    /// </summary>
    public string FindingsHeader => Selected is null
        ? "Select a file to see what was found in it."
        : Selected.Result is null
            ? $"{Selected.DisplayName}: not scanned yet."
            : $"{Selected.DisplayName}: {Selected.Result.StatusText.ToLowerInvariant()}";

    /// <summary>Why the selected file has no findings, when that reason is worth reading.</summary>
    public string FindingsNote
    {
        get
        {
            var note = Selected?.Result?.Note;
            // Skipped files show no note here, and neither does a result with an empty note, so
            // the note[0] below always has a character to read.
            if (string.IsNullOrEmpty(note) || Selected?.Result?.Outcome == ScanOutcome.Skipped) return "";
            // The first letter is capitalised and a full stop added, so "no text was found"
            // becomes "Note: No text was found.".
            return "Note: " + char.ToUpperInvariant(note[0]) + note[1..] + ".";
        }
    }

    public string FoundTabHeader => $"Items found ({Findings.Count})";
    public string HiddenTabHeader => $"Hidden content ({HiddenItems.Count})";

    /// <summary>
    /// The same filter CleanAsync uses for its targets: scanned files with at least one hidden
    /// item.
    /// </summary>
    private bool HasHiddenContentToClean =>
        Items.Any(i => i.Result?.Outcome == ScanOutcome.Scanned && i.Result.HiddenItems.Count > 0);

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

    public ICommand AddFilesCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ScanCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SaveReportCommand { get; }
    public ICommand CleanCommand { get; }

    // ---- The list ----

    /// <summary>
    /// Adds documents and images, and the ones in a folder when a folder is
    /// given (with its subfolders when chosen). Files already in the run are
    /// not added twice.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // The list is left alone during a run, so a scan or clean in progress works on the list it
        // started with.
        if (IsBusy) return;

        int unsupported = 0, added = 0;
        bool capped = false;
        var unreadable = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                FolderListing listing;
                // The listing is asked for no more than the free places in the list; with 1990
                // files already listed, at most 10 come back, and Math.Max keeps the number from
                // going below zero.
                try { listing = FolderScan.Enumerate(path, IncludeSubfolders, Math.Max(0, MaxFiles - Items.Count)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A folder can hold something that wants permission the
                    // user has not given. It is named and the rest carry on.
                    unreadable.Add($"couldn't read the folder {System.IO.Path.GetFileName(path.TrimEnd('\\', '/'))} ({e.Message})");
                    continue;
                }

                // Trailing separators are removed first, because GetFileName of a path ending in a
                // separator returns an empty string; "C:\Docs\" gives "Docs".
                var folderName = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
                foreach (var file in listing.Files)
                {
                    // The relative path keeps two files with the same name in
                    // different folders apart, both in the list and in the
                    // report.
                    if (TryAdd(file.FullPath, System.IO.Path.Combine(folderName, file.RelativePath))) added++;
                }
                unsupported += listing.UnsupportedFiles;
                // Combined with |=, so a cap hit in any folder or single file is reported once at
                // the end.
                capped |= listing.WasCapped;
                continue;
            }

            // A single file is classified before it counts against the cap, so an unsupported file
            // is reported as unsupported rather than as left out.
            if (InputFile.Classify(path) == InputKind.Unsupported) { unsupported++; continue; }
            // Checked here as well as in TryAdd, because TryAdd's false return cannot tell a full
            // list from a duplicate, and only a full list should set capped.
            if (Items.Count >= MaxFiles) { capped = true; continue; }
            if (TryAdd(path, null)) added++;
        }

        // Every problem from this call is gathered into one message, so the user sees a single
        // note however many paths were given.
        if (unreadable.Count > 0 || capped || unsupported > 0)
        {
            var parts = new List<string>(unreadable);
            if (capped) parts.Add($"only the first {MaxFiles} files are kept in one run, so the rest were left out");
            if (unsupported > 0) parts.Add($"{unsupported} file(s) weren't a PDF, a Word document (.docx, .doc, .rtf) or an image (.png, .jpg, .tif, …)");
            ShowMessage?.Invoke("Note: " + string.Join("; ", parts) + ".");
        }

        // The first file is selected only when nothing is selected yet, so adding files never
        // moves an existing selection.
        if (Selected is null && Items.Count > 0) Selected = Items[0];
        if (Items.Count > 0)
            Status = $"{Items.Count} file(s) ready. Press Scan files.";
    }

    private bool TryAdd(string fullPath, string? relativePath)
    {
        // Returns true only when a file was really added, so callers can count what was added.
        if (Items.Count >= MaxFiles) return false;
        // Duplicates are matched on the full path, ignoring case, so "C:\A.pdf" and "c:\a.PDF"
        // count as one file.
        if (Items.Any(i => string.Equals(i.FilePath, fullPath, StringComparison.OrdinalIgnoreCase))) return false;
        Items.Add(new ScanFileItem(fullPath, relativePath));
        return true;
    }

    private void RemoveSelected()
    {
        if (Selected is null) return;
        // The index is taken before removal so the next file can slide into the same place.
        var index = Items.IndexOf(Selected);
        Items.Remove(Selected);
        // With five files and the last one (index 4) removed, four remain and Math.Min(4, 3)
        // selects the new last file; removing index 1 selects the file that moved up into index 1.
        Selected = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
    }

    private void RefreshFindings()
    {
        // Both lists are emptied before they are filled, so no file's items mix with another's.
        Findings.Clear();
        HiddenItems.Clear();
        var result = Selected?.Result;
        if (result is not null)
        {
            foreach (var finding in result.Findings) Findings.Add(finding);
            foreach (var item in result.HiddenItems) HiddenItems.Add(item);
        }
        // The headers and note are computed from the selection and the lists, so they are raised
        // by hand after each rebuild.
        OnPropertyChanged(nameof(FindingsHeader));
        OnPropertyChanged(nameof(FindingsNote));
        OnPropertyChanged(nameof(FoundTabHeader));
        OnPropertyChanged(nameof(HiddenTabHeader));
    }

    private void StopRequested()
    {
        // Only sets the token; the scan and clean loops check it before each file, so the file
        // already in progress is finished first.
        _cts?.Cancel();
        Status = "Stopping after the file in progress…";
    }

    // ---- Scanning ----

    private async Task ScanAsync()
    {
        if (IsBusy || Items.Count == 0) return;
        IsBusy = true;
        // A new source for every run, so a cancel from an earlier run cannot stop this one.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Read on the UI thread: this is what the view is showing.
        var profile = _profile;
        // Settings are captured once, so changes made while the run goes on do not mix two sets of
        // rules in one report.
        var checkHidden = CheckHiddenContent;
        // Terms are split on line feeds and trimmed, which also removes a carriage return, so
        // "Smith\r\n\n 42 " gives the two terms "Smith" and "42".
        var terms = CustomTermsText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A copy of the list, so the loop does not depend on the collection the view is bound to.
        var files = Items.ToList();
        var results = new List<DocumentScanResult>();
        var stopped = false;

        try
        {
            // Every file is reset before the first one is read, so no result from an earlier run
            // stays on screen or goes into the new report.
            foreach (var file in files) { file.Result = null; file.Status = "Waiting…"; }
            RefreshFindings();

            for (int index = 0; index < files.Count; index++)
            {
                var item = files[index];
                if (token.IsCancellationRequested)
                {
                    stopped = true;
                    // Files not reached after a stop still get a result, so the report names them
                    // instead of leaving them out.
                    var stoppedResult = ComplianceScanner.Skipped(item.FilePath, "the scan was stopped before this file", item.DisplayName);
                    item.Result = stoppedResult;
                    results.Add(stoppedResult);
                    continue;
                }

                var prefix = $"File {index + 1} of {files.Count}, {item.DisplayName}: ";
                item.Status = "Scanning…";
                Status = prefix + "starting…";
                // Progress<T> is created on the UI thread, so its callbacks come back on that
                // thread and can set Status directly.
                var progress = new Progress<string>(text => Status = prefix + text);

                DocumentScanResult result;
                // A locked PDF is handled inside ScanOneAsync; any other failure lands here as a
                // skipped file with the first line of the error.
                try { result = await ScanOneAsync(item, profile, terms, checkHidden, progress); }
                catch (Exception ex)
                {
                    // One damaged file ends up as "not scanned" in the report,
                    // with its name and the reason, and never takes the run
                    // down with it.
                    result = ComplianceScanner.Skipped(item.FilePath, FirstLine(ex.Message), item.DisplayName);
                }

                item.Result = result;
                results.Add(result);
                // The findings shown update as soon as the selected file is done, without waiting
                // for the whole run.
                if (item == Selected) RefreshFindings();
            }

            // The report is built from results in file order, together with the profile, the
            // number of custom terms, whether the run was stopped and whether hidden content was
            // checked.
            _report = new ScanReport(profile, results, DateTimeOffset.Now, AppInfo.Version, terms.Length, stopped, checkHidden);
            RefreshFindings();

            var skippedNote = _report.FilesSkipped > 0 ? $" {_report.FilesSkipped} file(s) were not scanned." : "";
            var hiddenNote = checkHidden ? $", {_report.TotalHiddenItems} hidden-content item(s)" : "";
            Status = (stopped ? "Stopped: " : "Done: ")
                + $"{_report.FilesScanned} file(s) scanned, {_report.TotalFindings} item(s) to review{hiddenNote}.{skippedNote} "
                + "Save the report to keep a record.";
        }
        finally
        {
            // Runs even when an exception escapes, so the commands are never left disabled and the
            // cancellation source is never left behind.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private async Task<DocumentScanResult> ScanOneAsync(ScanFileItem item, ComplianceProfile profile,
        IReadOnlyList<string> terms, bool checkHidden, IProgress<string> progress)
    {
        var path = item.FilePath;
        // A file removed since it was added is skipped with a reason rather than failing during
        // the read.
        if (!File.Exists(path))
            return ComplianceScanner.Skipped(path, "the file is no longer there", item.DisplayName);

        // A passworded Word file is skipped with its name and the reason,
        // instead of vanishing from the list.
        if (InputFile.IsEncryptedDocx(path))
            return ComplianceScanner.Skipped(path, "it is password-protected (remove the password first)", item.DisplayName);

        // The hash is taken off the UI thread, from the file as it is before its pages are read.
        var sha = await Task.Run(() => FileHasher.Sha256(path));

        // The hidden-content check is optional: it reads the file a second
        // time, and a user who turns it off gets no hidden-content results.
        var hidden = checkHidden ? await Task.Run(() => HiddenContentInspector.Inspect(path)) : null;

        // A locked PDF is not "couldn't be scanned": it needs a password, and
        // the user may have one. ScanAsync raises this for that one case, and
        // the dialog retries the same open with what was typed.
        string? password = null;
        List<ScannedPage> pages;
        // Repeats the same read until it succeeds or the user gives up, passing the exception's
        // WrongPassword flag on to the dialog; errors other than a locked PDF are not caught here
        // and reach ScanAsync's catch.
        while (true)
        {
            try { pages = await _service.ScanAsync(path, progress, maxPages: MaxPages, password); break; }
            catch (PdfPasswordException locked)
            {
                var typed = AskPassword?.Invoke(item.Name, locked.WrongPassword);
                if (typed is null)
                    return ComplianceScanner.Skipped(path, "it needs a password", item.DisplayName);
                password = typed;
            }
        }

        // The hash, the pages, the hidden-content result and the terms are combined into the one
        // result for this file.
        return ComplianceScanner.ScanPages(path, sha, pages, profile, terms, hidden, item.DisplayName);
    }

    // ---- Clean copies ----

    private CleanOptions BuildCleanOptions() => new()
    {
        DocumentProperties = CleanProperties,
        Comments = CleanComments,
        TrackedChanges = CleanTrackedChanges,
        HiddenText = CleanHiddenText,
        Attachments = CleanAttachments,
        PreviewImages = CleanPreviews,
        PictureMetadata = CleanPictures,
    };

    /// <summary>
    /// Writes clean copies into a chosen folder, one per scanned file that has
    /// something hidden in it. The original is never touched, and every cleaned
    /// copy is checked again afterwards, so what is written down is what was
    /// found rather than what was meant to happen.
    /// </summary>
    private async Task CleanAsync()
    {
        if (IsBusy) return;
        // Skipped files and files with nothing hidden are left out, so every target has at least
        // one hidden item.
        var targets = Items.Where(i => i.Result?.Outcome == ScanOutcome.Scanned && i.Result.HiddenItems.Count > 0).ToList();
        if (targets.Count == 0)
        {
            ShowMessage?.Invoke("No hidden content was found in the scanned files, so there is nothing to clean.");
            return;
        }

        var folder = PickFolder?.Invoke("Choose a folder for the clean copies");
        // A cancelled or missing folder picker ends the clean before anything is written.
        if (string.IsNullOrWhiteSpace(folder)) return;

        var options = BuildCleanOptions();
        // PDFs are found by extension, ignoring case, the same test used later to choose how each
        // file is cleaned.
        var pdfs = targets.Count(t => Path.GetExtension(t.FilePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase));
        // The question spells out what cannot be undone, adding a paragraph for each option that
        // deletes content and one for any PDFs.
        var question = new StringBuilder($"Make clean copies of {targets.Count} file(s) in:\n{folder}\n\nYour originals are not changed.");
        if (options.TrackedChanges) question.Append("\n\nIn Word files, all tracked changes are accepted: deleted text is removed for good.");
        // The wording depends on whether the tracked-changes paragraph already mentioned Word
        // files, so "Word files" is said only once.
        if (options.HiddenText) question.Append(options.TrackedChanges ? "\nText formatted as hidden is deleted." : "\n\nText formatted as hidden is deleted from Word files.");
        if (pdfs > 0)
            question.Append($"\n\n{pdfs} PDF(s) are rebuilt from pictures of their pages, which removes everything hidden in them. "
                + "This can take a while." + (KeepPdfSearchable ? " Their text stays searchable." : " They will not be searchable."));
        question.Append("\n\nContinue?");

        // Only an explicit yes continues; a missing Confirm gives null, which also stops here.
        if (Confirm?.Invoke(question.ToString()) != true) return;

        IsBusy = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var log = new List<CleanupLogEntry>();
        int made = 0, verifiedClean = 0;
        var notClean = new List<string>();
        var problems = new List<string>();

        try
        {
            for (int index = 0; index < targets.Count; index++)
            {
                var item = targets[index];
                if (token.IsCancellationRequested)
                {
                    // Files not reached after a stop still get a log row and a line in the
                    // summary.
                    log.Add(new CleanupLogEntry(item.FilePath, null, null, null, Array.Empty<string>(), Array.Empty<string>(), "Not cleaned: stopped before this file"));
                    problems.Add(item.DisplayName + ": stopped before this file");
                    continue;
                }

                var prefix = $"Cleaning {index + 1} of {targets.Count}, {item.DisplayName}: ";
                Status = prefix + "starting…";
                var progress = new Progress<string>(text => Status = prefix + text);

                try
                {
                    var isPdf = Path.GetExtension(item.FilePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
                    // PDFs are forced to a .pdf copy; other files pass null for the extension.
                    var destination = HiddenContentCleaner.CleanCopyPath(folder, item.DisplayName, isPdf ? ".pdf" : null);
                    // The source hash goes into the log, so the record ties each copy to the exact
                    // original it came from.
                    var sourceSha = await Task.Run(() => FileHasher.Sha256(item.FilePath));

                    IReadOnlyList<string> removed;
                    if (isPdf)
                    {
                        // A PDF is cleaned by rebuilding its pages as pictures,
                        // so everything hidden in the file is gone along with it.
                        await RebuildPdfAsync(item, destination, progress);
                        removed = new[]
                        {
                            "Rebuilt every page as a picture: metadata, comments, attachments, scripts, layers and earlier versions are not in the copy",
                        };
                    }
                    else
                    {
                        // Only the kinds of content switched on in options are removed, and the
                        // cleaner's own list of what it removed goes into the log.
                        var cleaned = await Task.Run(() => HiddenContentCleaner.CleanFile(item.FilePath, destination, options));
                        removed = cleaned.Removed;
                    }

                    // Look at the copy, not at what was intended. A file that a
                    // tool wrote wrongly would otherwise be claimed as cleaned.
                    var reread = await Task.Run(() => HiddenContentInspector.Inspect(destination));
                    var stillThere = reread.Items.Select(x => x.What).ToList();
                    // A copy that could not be inspected counts as not clean, with the reason
                    // given.
                    if (!reread.WasChecked) stillThere.Add("the copy could not be re-checked (" + reread.Note + ")");
                    var cleanedSha = await Task.Run(() => FileHasher.Sha256(destination));

                    // made counts copies written and verifiedClean the ones with nothing left;
                    // with five copies and one still showing comments, the summary reads 4 clean
                    // and lists that one file.
                    made++;
                    if (stillThere.Count == 0) verifiedClean++;
                    else notClean.Add(item.DisplayName + ": " + string.Join("; ", stillThere.Take(3)) + (stillThere.Count > 3 ? $" and {stillThere.Count - 3} more" : ""));

                    log.Add(new CleanupLogEntry(item.FilePath, destination, sourceSha, cleanedSha, removed, stillThere, "Clean copy made"));
                }
                catch (Exception ex)
                {
                    // A failure skips only this file; it is listed in the summary and logged as
                    // not cleaned, and the loop goes on.
                    var why = FirstLine(ex.Message);
                    problems.Add(item.DisplayName + ": " + why);
                    log.Add(new CleanupLogEntry(item.FilePath, null, null, null, Array.Empty<string>(), Array.Empty<string>(), "Not cleaned: " + why));
                }
            }

            // The record of what was done is written next to the copies. A folder
            // this tool cannot write to is no reason to pretend the cleaned
            // copies were not made.
            string logNote;
            try
            {
                // If an earlier run left a log in the folder, this one gets a new name instead of
                // overwriting it.
                var logPath = UniquePath(Path.Combine(folder, "Cleanup log.csv"));
                // UTF8Encoding(false) writes the log without a byte-order mark.
                await File.WriteAllTextAsync(logPath, CleanupLogWriter.ToCsv(log, DateTimeOffset.Now, AppInfo.Version), new UTF8Encoding(false));
                logNote = "\n\nA record of this run was saved as " + Path.GetFileName(logPath) + " in the same folder.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logNote = "\n\nThe record of this run could not be saved: " + ex.Message;
            }

            // One copy reads "Made 1 clean copy", any other count reads "copies".
            var summary = new StringBuilder($"Made {made} clean cop{(made == 1 ? "y" : "ies")} in {folder}.");
            if (made > 0)
            {
                summary.Append($"\n\nThe copies were checked again: {verifiedClean} show no hidden content"
                    + (notClean.Count > 0 ? $", and {notClean.Count} still show something:\n" + string.Join("\n", notClean.Take(8)) : "."));
            }
            // Files that failed are listed the same way, at most eight.
            if (problems.Count > 0) summary.Append($"\n\n{problems.Count} file(s) could not be cleaned:\n" + string.Join("\n", problems.Take(8)));
            summary.Append(logNote);
            summary.Append("\n\nThis removes what the check can find. Look over the copies before you share them.");

            Status = $"Made {made} clean cop{(made == 1 ? "y" : "ies")}.";
            ShowMessage?.Invoke(summary.ToString());
        }
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Renders a PDF's pages again and writes them as pictures, which is the
    /// cleanest way to make one: text hidden under a picture, javascript and
    /// attachments are not there when the pictures are all there is.
    /// </summary>
    private async Task RebuildPdfAsync(ScanFileItem item, string destination, IProgress<string> progress)
    {
        string? password = null;
        List<ScannedPage> pages;
        while (true)
        {
            // Same password loop as ScanOneAsync, so a PDF that needed a password to scan needs
            // one again here.
            try { pages = await _service.ScanAsync(item.FilePath, progress, maxPages: MaxPages, password); break; }
            catch (PdfPasswordException locked)
            {
                var typed = AskPassword?.Invoke(item.Name, locked.WrongPassword);
                // Throwing makes CleanAsync's catch record "it needs a password" as the reason
                // this file was not cleaned.
                if (typed is null) throw new InvalidOperationException("it needs a password");
                password = typed;
            }
        }
        var images = new List<PdfPageImage>();
        // An empty region list: nothing is blacked out, and the same list goes to both the picture
        // and the text layer.
        var nothingCovered = new List<RedactionRegion>();
        for (int i = 0; i < pages.Count; i++)
        {
            progress.Report($"rebuilding page {i + 1} of {pages.Count}…");
            // Gives the dispatcher a turn between pages so the progress text can appear; the page
            // work itself still runs on this thread.
            await Task.Yield();
            var page = pages[i];
            var pixels = _service.BurnToJpeg(page, nothingCovered);
            // With searchable copies off, no word layer is built, so the page is picture only.
            var words = KeepPdfSearchable ? OcrTextLayer.Build(page, nothingCovered) : null;
            images.Add(new PdfPageImage(pixels, page.PixelWidth, page.PixelHeight, page.WidthPoints, page.HeightPoints,
                Components: 3, Text: words));
        }

        // Makes sure the destination folder exists before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // Set once this copy has made the file, so a name taken in the meantime is left alone.
        var created = false;
        try
        {
            await Task.Run(() =>
            {
                // CreateNew only ever creates a new file and fails if the path already exists.
                using var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
                created = true;
                ImagePdfWriter.Write(stream, images);
            });
        }
        catch
        {
            // A partly written copy is removed before the error goes on to CleanAsync; a failed
            // delete is ignored so the write error is the one reported.
            try { if (created && File.Exists(destination)) File.Delete(destination); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Finds a file name not yet taken: if "Cleanup log.csv" exists it tries "Cleanup log (2).csv",
    /// then "(3)", and so on until one is free.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // ---- The report ----

    private void SaveReport()
    {
        if (_report is null) return;
        // The suggested name ends in .html; the chosen extension then decides the format.
        var path = PickSavePath?.Invoke("Compliance check report.html");
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            // Only a .csv ending gives CSV; every other path is written as HTML.
            var isCsv = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
            var content = isCsv ? ScanReportWriter.ToCsv(_report) : ScanReportWriter.ToHtml(_report);
            // Written without a byte-order mark, the same way as the cleanup log.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            Status = "Saved " + Path.GetFileName(path) + ".";
            ShowMessage?.Invoke("Saved " + path + "\n\nFound values are partly hidden in the report, but it still lists your file names and where things were found, so keep it as confidential as the documents themselves.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke("Couldn't save the report: " + ex.Message);
        }
    }

    private static string FirstLine(string message)
    {
        // Keeps the first line only, trimmed and cut to 140 characters with an ellipsis, so a
        // 200-character message shows its first 140 characters followed by "…".
        var line = message.Split('\n')[0].Trim();
        return line.Length > 140 ? line[..140] + "…" : line;
    }
}
