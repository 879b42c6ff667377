/*
 * Keeps the queue of files and folders to shred and measures each new entry on a background task.
 * It asks the operator to confirm, passes the path list to FileShredder.Shred on another
 * background task and reports the result. Paths enter only through AddPathsAsync, which drops
 * duplicates and anything ShredGuard refuses before any measuring starts. IsBusy is shared by
 * measuring and shredding: while it is true, every command except Stop is disabled and new drops
 * are ignored. The shell supplies ShowMessage, Confirm, PickFiles and PickFolder, and without
 * Confirm a shred never starts.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Security;
using ReceiptCapture.Core.Storage;

namespace ReceiptCapture.ViewModels;

/// <summary>A file or a whole folder the operator has queued for shredding.</summary>
public sealed class ShredItem : ObservableObject
{
    private string _detail = "counting…";

    public ShredItem(string path, bool isFolder)
    {
        Path = path;
        IsFolder = isFolder;
    }

    public string Path { get; }
    public bool IsFolder { get; }

    /// <summary>The last part of the path - what the operator recognises.</summary>
    public string Name => IsFolder
        ? System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : Path
        : System.IO.Path.GetFileName(Path);

    public string Kind => IsFolder ? "Folder" : "File";
    /// <summary>
    /// Both stay 0 until Measure has run. Summary and ShredAsync add them up across the queue, so a
    /// folder contributes every file found inside it.
    /// </summary>
    public int FileCount { get; set; }
    public long Bytes { get; set; }

    /// <summary>"3 file(s), 42 KB" for a folder, the size for a file.</summary>
    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }
}

/// <summary>
/// The File Shredder workspace: queue files and folders, shred them, and say what happened.
///
/// Everything the page does is delegation to <see cref="Core.Security.FileShredder"/> and
/// <see cref="Core.Security.ShredGuard"/>; this class only owns the queue, the busy state,
/// the cancel token and the wording of the result banner.
/// </summary>
public sealed class ShredderViewModel : ObservableObject
{
    private ShredItem? _selected;
    private bool _isBusy;
    private CancellationTokenSource? _cts;
    private string _status = "Drop files or folders here to destroy them for good. Nothing is deleted until you press Shred.";
    private string _progressText = "";
    /// <summary>
    /// Default pass count; PassChoices offers 1, 3 and 7. The value is read into ShredOptions when
    /// a run starts, so changing it mid-run does not affect that run.
    /// </summary>
    private int _passes = 3;

    public ObservableCollection<ShredItem> Items { get; } = [];

    /// <summary>The pass counts the pass picker offers.</summary>
    public IReadOnlyList<int> PassChoices { get; } = [1, 3, 7];

    public ShredderViewModel()
    {
        // IsEmpty is computed from Items, so it is announced again on every add, remove or clear.
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));

        AddFilesCommand = new RelayCommand(AddFilesFromDialog, () => !IsBusy);
        AddFolderCommand = new RelayCommand(AddFolderFromDialog, () => !IsBusy);
        RemoveCommand = new RelayCommand(RemoveSelected, () => Selected is not null && !IsBusy);
        ClearCommand = new RelayCommand(() => Items.Clear(), () => Items.Count > 0 && !IsBusy);
        ShredCommand = new RelayCommand(async () => await ShredAsync(), () => Items.Count > 0 && !IsBusy);
        // Stop needs both IsBusy and a live token source. While measuring, IsBusy is true but _cts
        // is null, so measuring cannot be stopped.
        StopCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy && _cts is not null);
    }

    /// <summary>Shell-provided: shows a message.</summary>
    public Action<string>? ShowMessage { get; set; }

    /// <summary>Shell-provided: asks a question, returns whether the operator said yes.</summary>
    public Func<string, bool>? Confirm { get; set; }

    /// <summary>Shell-provided: picks files, or returns null/empty.</summary>
    public Func<string[]?>? PickFiles { get; set; }

    /// <summary>Shell-provided: picks a folder, or returns null.</summary>
    public Func<string?>? PickFolder { get; set; }

    public bool IsEmpty => Items.Count == 0;

    public ShredItem? Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    /// <summary>True while a shred is running - the page is locked until it ends.</summary>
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

    /// <summary>"12 of 40 files done" - blank before a run and between runs.</summary>
    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    public int Passes
    {
        get => _passes;
        set => SetProperty(ref _passes, value);
    }

    public ICommand AddFilesCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ShredCommand { get; }
    public ICommand StopCommand { get; }

    private void AddFilesFromDialog()
    {
        var picked = PickFiles?.Invoke();
        // A cancelled dialog or a missing delegate gives null or an empty array and adds nothing.
        // Otherwise the task is not awaited, so the handler returns while measuring continues.
        if (picked is { Length: > 0 }) _ = AddPathsAsync(picked);
    }

    private void AddFolderFromDialog()
    {
        var folder = PickFolder?.Invoke();
        if (!string.IsNullOrWhiteSpace(folder)) _ = AddPathsAsync([folder]);
    }

    /// <summary>
    /// Turns drag-and-drop (or the dialogs) into queue items, measured off the UI thread so a
    /// folder with thousands of files does not freeze the window while it is being looked at.
    /// </summary>
    public async Task AddPathsAsync(IEnumerable<string> paths)
    {
        // Drops that arrive while measuring or shredding are discarded, not queued.
        if (IsBusy) return;

        // Seeded with the queued paths and extended as this call adds items, so a path repeated in
        // one drop, or differing only in letter case, is added once.
        var known = new HashSet<string>(Items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        var refused = new List<string>();
        var added   = new List<ShredItem>();

        foreach (var raw in paths)
        {
            string full;
            try { full = System.IO.Path.GetFullPath(raw); }
            catch (Exception) { continue; }

            var isFolder = Directory.Exists(full);
            if (!isFolder && !File.Exists(full)) continue;          // gone already

            // Refuse protected paths the instant they are dropped - the operator should not
            // have to remember to press Shred to find out.
            var problem = ShredGuard.Default.Check(full);
            if (problem is not null)
            {
                refused.Add($"{full}\n{problem}");
                continue;
            }

            // The guard check runs before the duplicate check, so a refused path is reported again
            // each time it is dropped.
            if (!known.Add(full)) continue;                          // already in the list

            var item = new ShredItem(full, isFolder);
            Items.Add(item);
            added.Add(item);
        }

        // All refusals go into one message before measuring starts, each entry being the path
        // followed by the guard's reason.
        if (refused.Count > 0)
            ShowMessage?.Invoke("Some items were not added:\n\n" + string.Join("\n\n", refused));

        if (added.Count == 0) return;

        IsBusy = true;
        Status = "Looking at what's inside…";
        try
        {
            await Task.Run(() =>
            {
                // New items are measured one after another on a single background task. Each item
                // is already in the list with its "counting…" placeholder until its own Measure
                // finishes.
                foreach (var item in added) Measure(item);
            });
            Status = Summary();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Counts files and adds up their sizes: a folder is walked through
    /// FolderWalker.EnumerateFiles, and a file counts as one of its own length. A file whose size
    /// cannot be read counts with 0 bytes. Any other failure ends the count early and keeps the
    /// totals reached so far; for example, a walk that throws after 12 files leaves 12 files.
    /// </summary>
    private static void Measure(ShredItem item)
    {
        long   bytes = 0;
        int    count = 0;

        try
        {
            if (item.IsFolder)
            {
                foreach (var file in FolderWalker.EnumerateFiles(item.Path))
                {
                    count++;
                    try { bytes += new FileInfo(file).Length; } catch (IOException) { }
                }
            }
            else
            {
                count = 1;
                bytes = new FileInfo(item.Path).Length;
            }
        }
        catch (Exception)
        {
        }

        item.FileCount = count;
        item.Bytes     = bytes;
        item.Detail    = item.IsFolder
            ? $"{count} file(s), {ByteSize.Format(bytes)}"
            : ByteSize.Format(bytes);
    }

    private string Summary()
    {
        var files = Items.Sum(i => i.FileCount);
        var bytes = Items.Sum(i => i.Bytes);
        return $"{Items.Count} item(s) ready: {files} file(s), {ByteSize.Format(bytes)}. " +
               "Nothing is deleted until you press Shred.";
    }

    private void RemoveSelected()
    {
        if (Selected is null) return;
        Items.Remove(Selected);
        Status = Items.Count == 0 ? "The list is empty." : Summary();
    }

    /// <summary>Asks, then shreds everything. Folders count the files inside them too.</summary>
    private async Task ShredAsync()
    {
        if (IsBusy || Items.Count == 0) return;

        // Totals come from the earlier measurements, not a fresh walk. For example, two files plus
        // one folder holding 3 files ask about 5 file(s) and 1 folder(s).
        var files   = Items.Sum(i => i.FileCount);
        var bytes   = Items.Sum(i => i.Bytes);
        var folders = Items.Count(i => i.IsFolder);

        var question = $"Permanently destroy {files} file(s) ({ByteSize.Format(bytes)})" +
                       (folders > 0 ? $" and {folders} folder(s) with everything inside them" : "") +
                       "?\n\nThis cannot be undone. The files do not go to the Recycle Bin and no program can bring them back.";

        // Only an explicit true goes on. A "no" answer, or no Confirm delegate (null), returns
        // before anything is touched.
        if (Confirm?.Invoke(question) != true) return;

        var paths   = Items.Select(i => i.Path).ToList();
        var options = new ShredOptions { Passes = Passes };
        // Progress<T> is created on the UI thread, so its callback updates ProgressText and Status
        // there. A report with FilesTotal 0 blanks the counter.
        var progress = new Progress<ShredProgress>(p =>
        {
            ProgressText = p.FilesTotal == 0 ? "" : $"{p.FilesDone} of {p.FilesTotal} files done";
            if (!string.IsNullOrEmpty(p.CurrentPath))
                Status = $"Shredding {System.IO.Path.GetFileName(p.CurrentPath)}…";
        });

        // A new token source is created for each run. StopCommand cancels it, and the finally
        // block disposes and clears it, which disables Stop again.
        _cts   = new CancellationTokenSource();
        IsBusy = true;

        ShredResult result;
        try
        {
            // The token is read before Task.Run, so the background work never reads _cts, which is
            // set to null when the run ends.
            var token  = _cts.Token;
            result = await Task.Run(() =>
                FileShredder.Shred(paths, options, ShredGuard.Default, progress, token));
        }
        catch (Exception ex)
        {
            // After an exception the queue is left unchanged; the finally block still unlocks the
            // page before the method returns.
            Status = "Shredding stopped because of a problem.";
            ShowMessage?.Invoke($"Shredding hit a problem: {ex.Message}");
            return;
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            IsBusy = false;
            ProgressText = "";
        }

        // Whatever the run managed to destroy leaves the queue; failures stay so they can be retried.
        foreach (var gone in Items.Where(i => !(i.IsFolder ? Directory.Exists(i.Path) : File.Exists(i.Path))).ToList())
            Items.Remove(gone);

        // A stopped run is reported as stopped even if some items also failed.
        Status = result.Stopped
            ? $"Stopped. {result.FilesShredded} file(s) were shredded; the rest are still in the list."
            : result.Failures.Count == 0
                ? $"Done. {result.FilesShredded} file(s) destroyed."
                : $"Done, with problems. {result.FilesShredded} file(s) destroyed; {result.Failures.Count} item(s) could not be.";

        if (result.Failures.Count > 0)
        {
            // At most 8 failures are listed; for example, 11 failures show 8 entries followed by
            // "…and 3 more."
            var lines = result.Failures.Take(8).Select(f => $"{f.Path}\n    {f.Reason}");
            var more  = result.Failures.Count > 8 ? $"\n\n…and {result.Failures.Count - 8} more." : "";
            ShowMessage?.Invoke($"{result.FilesShredded} file(s) were destroyed. These were not:\n\n{string.Join("\n\n", lines)}{more}");
        }
    }
}
