/*
 * Drives a two-part screen: one half fingerprints a chosen folder into an IntegrityManifest and
 * saves it, and the other loads a saved manifest, verifies a folder against it and reports the
 * differences. Pickers, messages, confirmations and the clipboard all arrive through delegate
 * properties that the shell sets; when one is unset, the step that needs it quietly does nothing.
 * Both long operations run IntegrityChecker on a worker thread while IsBusy is true and share one
 * cancellation source, so Stop cancels whichever is running. Results land in Created or Result,
 * whose setters raise change notices for the summary text derived from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Integrity;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// Creating and checking integrity manifests.
/// </summary>
public sealed class IntegrityViewModel : ObservableObject
{
    /// <summary>
    /// Filter strings are pipe-separated description and pattern pairs, with HTML listed first;
    /// WriteText picks CSV only for a path ending in .csv, so any other name gets HTML.
    /// </summary>
    private const string ReportFilter = "Web page (opens in any browser)|*.html|Spreadsheet (CSV)|*.csv";
    private const string ManifestFilter = "Integrity manifest (*.json)|*.json";

    private bool _isBusy;
    /// <summary>
    /// Non-null only while a create or check is running: it is made at the start of CreateAsync or
    /// CheckAsync and disposed and nulled in their finally blocks, which is what StopCommand's
    /// can-execute test relies on.
    /// </summary>
    private CancellationTokenSource? _cts;

    public IntegrityViewModel()
    {
        // Cancelling makes the running IntegrityChecker call end in OperationCanceledException,
        // which the async method turns into a "Stopped" status.
        StopCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy && _cts is not null);

        ChooseCreateFolderCommand = new RelayCommand(
            () => SetCreateFolder(PickFolder?.Invoke("Choose the folder to fingerprint")),
            () => !IsBusy);
        // The lambda returns to the command as soon as the work is awaited; status changes and
        // error messages come from inside CreateAsync.
        CreateCommand = new RelayCommand(async () => await CreateAsync(), () => !IsBusy && CreateFolder is not null);
        SaveManifestCommand = new RelayCommand(() => SaveManifest(), () => Created is not null && !IsBusy);
        SaveCreatedReportCommand = new RelayCommand(SaveCreatedReport, () => Created is not null && !IsBusy);
        CopyFingerprintCommand = new RelayCommand(() =>
        {
            // The fingerprint is recomputed from the manifest on every copy rather than cached.
            if (Created is not null) CopyToClipboard?.Invoke(Created.ComputeFingerprint());
        }, () => Created is not null);

        // A cancelled picker yields null, which LoadManifest ignores, leaving the current manifest
        // in place.
        ChooseManifestCommand = new RelayCommand(() => LoadManifest(PickManifest?.Invoke()), () => !IsBusy);
        ChooseCheckFolderCommand = new RelayCommand(
            () => SetCheckFolder(PickFolder?.Invoke("Choose the folder to check")),
            () => !IsBusy);
        CheckCommand = new RelayCommand(async () => await CheckAsync(),
            () => !IsBusy && Loaded is not null && CheckFolder is not null);
        SaveCheckReportCommand = new RelayCommand(SaveCheckReport, () => Result is not null && !IsBusy);
        RecordCheckCommand = new RelayCommand(RecordCheck, () => Result is not null && Loaded is not null && !IsBusy);
    }

    public Action<string>? ShowMessage { get; set; }
    public Func<string, bool>? Confirm { get; set; }

    /// <summary>Asks the shell for a folder (null = cancelled).</summary>
    public Func<string, string?>? PickFolder { get; set; }

    /// <summary>Asks the shell for a manifest file (null = cancelled).</summary>
    public Func<string?>? PickManifest { get; set; }

    /// <summary>Asks the shell where to save (title, suggested name, extension filter).</summary>
    public Func<string, string, string, string?>? PickSavePath { get; set; }

    public Action<string>? CopyToClipboard { get; set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    private string _status = "Make a fingerprint list of a folder now, and check the folder against it later.";
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public ICommand StopCommand { get; }

    /// <summary>
    /// Gives "user@machine"; it is passed as the creator when making a manifest, as the actor in
    /// custody-log events and as the checker in HTML check reports.
    /// </summary>
    private static string Who => Environment.UserName + "@" + Environment.MachineName;
    private static string Tool => "Aegis Docs " + AppInfo.Version;

    //----------------------------------------------------------------------
    // Create half
    //----------------------------------------------------------------------

    private string? _createFolder;
    public string? CreateFolder
    {
        get => _createFolder;
        private set
        {
            // SetProperty returns true only when the value actually changed, so the text notice
            // fires only then.
            if (SetProperty(ref _createFolder, value))
                OnPropertyChanged(nameof(CreateFolderText));
        }
    }
    public string CreateFolderText => CreateFolder ?? "No folder chosen yet";

    private string _matter = "";
    public string Matter
    {
        get => _matter;
        // Null is stored as an empty string so the Trim calls in CreateAsync never see null.
        set => SetProperty(ref _matter, value ?? "");
    }

    private string _preparedBy = "";
    public string PreparedBy
    {
        get => _preparedBy;
        set => SetProperty(ref _preparedBy, value ?? "");
    }

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? "");
    }

    private IntegrityManifest? _created;
    /// <summary>
    /// The save path is a plain field with no notice of its own; SaveManifest raises CreatedSummary
    /// itself after setting it.
    /// </summary>
    private string? _createdSavedAt;
    public IntegrityManifest? Created
    {
        get => _created;
        private set
        {
            // Returning early on an unchanged value avoids raising the three derived notices for
            // nothing.
            if (!SetProperty(ref _created, value)) return;
            OnPropertyChanged(nameof(HasCreated));
            OnPropertyChanged(nameof(CreatedSummary));
            OnPropertyChanged(nameof(CreatedFingerprint));
        }
    }
    public bool HasCreated => Created is not null;
    public string CreatedFingerprint => Created?.ComputeFingerprint() ?? "";

    public string CreatedSummary
    {
        get
        {
            if (Created is null) return "";
            // Entries carrying an Error are counted, for example three unreadable files add " 3
            // could not be read." to the summary.
            var skipped = Created.Entries.Any(e => e.Error is not null)
                ? $" {Created.Entries.Count(e => e.Error is not null)} could not be read."
                : "";
            var saved = _createdSavedAt is null
                ? " Not saved yet: press Save manifest…"
                : " Saved as " + Path.GetFileName(_createdSavedAt) + ".";
            return $"{Created.FileCount:N0} file(s), {ByteSize.Format(Created.TotalBytes)} fingerprinted.{skipped}{saved}";
        }
    }

    public ICommand ChooseCreateFolderCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand SaveManifestCommand { get; }
    public ICommand SaveCreatedReportCommand { get; }
    public ICommand CopyFingerprintCommand { get; }

    private void SetCreateFolder(string? folder)
    {
        // A blank or cancelled choice keeps the current folder and manifest; a real one discards
        // Created, because that manifest described the previous folder.
        if (string.IsNullOrWhiteSpace(folder)) return;
        CreateFolder = folder;
        Created = null;
        _createdSavedAt = null;
        Status = "Folder chosen. Add a matter reference if you like, then press Make manifest.";
    }

    private async Task CreateAsync()
    {
        if (CreateFolder is null) return;
        // Field values are copied into locals before the await, so the worker thread reads no
        // view-model properties and edits made during the run do not reach this manifest.
        var folder = CreateFolder;
        var matter = Matter.Trim();
        var preparedBy = PreparedBy.Trim();
        var notes = Notes.Trim();

        // Progress captures the UI thread's context when constructed here, so each report is
        // posted back to that thread before Status is set. Done is zero-based, so Done=4 of
        // Total=10 shows "file 5 of 10"; Math.Min keeps a final Done=10 at "10 of 10" instead of
        // 11.
        var progress = new Progress<IntegrityProgress>(p =>
            Status = p.Total == 0 ? "Reading the folder…" : $"Fingerprinting file {Math.Min(p.Done + 1, p.Total)} of {p.Total}…");

        _cts = new CancellationTokenSource();
        IsBusy = true;
        // Clearing before the run means a stopped or failed run leaves no stale manifest on
        // screen.
        Created = null;
        _createdSavedAt = null;
        try
        {
            var token = _cts.Token;
            Status = "Reading the folder…";

            var manifest = await Task.Run(() => IntegrityChecker.Create(
                folder, Tool, Who, DateTimeOffset.Now, matter: matter, preparedBy: preparedBy, notes: notes,
                progress: progress, cancel: token));

            Created = manifest;
            Status = "Done. Save the manifest, and keep the list fingerprint somewhere independent.";
        }
        catch (OperationCanceledException)
        {
            Status = "Stopped. No manifest was made.";
            // The finally block still runs after this return, and the save prompt at the end of
            // the method is skipped.
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status = "The manifest could not be made.";
            ShowMessage?.Invoke(ex.Message);
            return;
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            IsBusy = false;
        }
        // Reached only after success, and after the finally has cleared IsBusy, so the save dialog
        // opens straight away with the save commands enabled.
        SaveManifest();
    }

    private bool SaveManifest()
    {
        if (Created is null) return false;
        // A blank folder name falls back to "folder", giving "folder integrity manifest.json".
        var suggested = (string.IsNullOrWhiteSpace(Created.FolderName) ? "folder" : Created.FolderName)
            + " integrity manifest.json";
        var path = PickSavePath?.Invoke("Save the manifest", suggested, ManifestFilter);
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            Created.Save(path);
            _createdSavedAt = path;
            OnPropertyChanged(nameof(CreatedSummary));
            Status = "Saved " + Path.GetFileName(path) + ".";
            // A manifest saved inside its own folder is later passed to Verify as an exclusion
            // when loaded from that path, so it is not reported as a new file.
            var insideFolder = CreateFolder is not null && IsInside(path, CreateFolder);
            ShowMessage?.Invoke(
                "Saved " + path + "\n\n"
                + "To make this list worth more later, send the list fingerprint (Copy fingerprint) to "
                + "someone independent now, for example in an email. It fixes the date the list was made."
                + (insideFolder
                    ? "\n\nYou saved it inside the folder it describes. That's fine: checks ignore the manifest file itself."
                    : ""));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke("Couldn't save the manifest: " + ex.Message);
            return false;
        }
    }

    private void SaveCreatedReport()
    {
        if (Created is null) return;
        var path = PickSavePath?.Invoke("Save the report", Created.FolderName + " integrity manifest.html", ReportFilter);
        if (string.IsNullOrWhiteSpace(path)) return;
        // The extension the user chose decides the format: only a name ending in .csv, in any
        // letter case, gets CSV.
        WriteText(path, path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? IntegrityReport.ManifestCsv(Created)
            : IntegrityReport.ManifestHtml(Created));
    }

    //----------------------------------------------------------------------
    // Check half
    //----------------------------------------------------------------------

    private string? _manifestPath;
    /// <summary>
    /// Derived from _manifestPath but notified by the Loaded setter; LoadManifest sets the path
    /// before Loaded so the notice shows the new name.
    /// </summary>
    public string ManifestText => _manifestPath is null ? "No manifest chosen yet" : Path.GetFileName(_manifestPath);

    private IntegrityManifest? _loaded;
    public IntegrityManifest? Loaded
    {
        get => _loaded;
        private set
        {
            if (!SetProperty(ref _loaded, value)) return;
            OnPropertyChanged(nameof(ManifestDetails));
            OnPropertyChanged(nameof(ManifestText));
        }
    }

    public string ManifestDetails
    {
        get
        {
            if (Loaded is null) return "";
            var matter = string.IsNullOrWhiteSpace(Loaded.Matter) ? "" : " Matter: " + Loaded.Matter + ".";
            // A manifest whose stored fingerprint no longer matches its file list still loads; the
            // warning only changes the wording here.
            var tamper = Loaded.FingerprintIsIntact
                ? ""
                : " WARNING: this list has been edited since it was saved.";
            // Shows the creation time as month name, day, year and 12-hour clock using the current
            // culture.
            return $"Made {Loaded.CreatedAt:MMMM d, yyyy 'at' h:mm tt} by {Loaded.CreatedBy}. "
                + $"{Loaded.FileCount:N0} file(s), folder \"{Loaded.FolderName}\".{matter}{tamper}";
        }
    }

    private string? _checkFolder;
    public string CheckFolderText => CheckFolder ?? "No folder chosen yet";
    public string? CheckFolder
    {
        get => _checkFolder;
        private set
        {
            if (SetProperty(ref _checkFolder, value))
                OnPropertyChanged(nameof(CheckFolderText));
        }
    }

    private VerifyResult? _result;
    public VerifyResult? Result
    {
        get => _result;
        private set
        {
            if (!SetProperty(ref _result, value)) return;
            OnPropertyChanged(nameof(HasChecked));
            OnPropertyChanged(nameof(CheckSummary));
            OnPropertyChanged(nameof(CheckPassed));
        }
    }
    public bool HasChecked => Result is not null;
    public bool CheckPassed => Result?.AllGood ?? false;

    /// <summary>
    /// Set when a check starts and reused by the HTML report and the custody-log entry; it keeps
    /// its old value if a check is stopped or fails.
    /// </summary>
    private DateTimeOffset _checkedAt;

    public string CheckSummary
    {
        get
        {
            if (Result is null) return "";
            if (Result.AllGood)
                return $"Everything matches. All {Result.Matching:N0} file(s) are unchanged and nothing has been added.";

            var parts = new List<string>();
            // The local function reads Result and adds only nonzero categories, so 2 changed and 1
            // added give "Differences found: 2 changed, 1 new. 57 file(s) are unchanged."
            void Add(VerifyStatus s, string label)
            {
                var n = Result.Count(s);
                if (n > 0) parts.Add($"{n:N0} {label}");
            }
            Add(VerifyStatus.Changed, "changed");
            Add(VerifyStatus.Missing, "missing");
            Add(VerifyStatus.Added, "new");
            Add(VerifyStatus.Unreadable, "couldn't be read");
            return $"Differences found: {string.Join(", ", parts)}. {Result.Matching:N0} file(s) are unchanged.";
        }
    }

    public ICommand ChooseManifestCommand { get; }
    public ICommand ChooseCheckFolderCommand { get; }
    public ICommand CheckCommand { get; }
    public ICommand SaveCheckReportCommand { get; }
    public ICommand RecordCheckCommand { get; }

    private void LoadManifest(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // If loading throws, the previous path, manifest and result are left untouched.
            var manifest = IntegrityManifest.Load(path);
            _manifestPath = path;
            Loaded = manifest;
            // A different manifest makes any earlier check result meaningless, so it is cleared.
            Result = null;
            Status = CheckFolder is null ? "Manifest loaded. Now choose the folder to check." : "Manifest loaded. Press Check.";
            if (!manifest.FingerprintIsIntact)
                ShowMessage?.Invoke(
                    "This manifest has been edited since it was saved: its fingerprint no longer matches the "
                    + "list of files inside it. Don't rely on it. If you have the original, use that.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke(ex.Message);
        }
    }

    private void SetCheckFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        CheckFolder = folder;
        Result = null;
        Status = Loaded is null ? "Folder chosen. Now choose the manifest." : "Folder chosen. Press Check.";
    }

    private async Task CheckAsync()
    {
        if (Loaded is null || CheckFolder is null) return;
        var manifest = Loaded;
        var folder = CheckFolder;
        // The loaded manifest's own file is excluded so that a manifest kept inside the checked
        // folder does not count as added.
        var exclude = _manifestPath is null ? Array.Empty<string>() : new[] { _manifestPath };

        var progress = new Progress<IntegrityProgress>(p =>
            Status = p.Total == 0 ? "Checking…" : $"Checking file {Math.Min(p.Done + 1, p.Total)} of {p.Total}…");

        _cts = new CancellationTokenSource();
        IsBusy = true;
        Result = null;
        try
        {
            var token = _cts.Token;
            Status = "Checking…";
            // The timestamp is taken before Verify starts, so it marks the start of the check.
            _checkedAt = DateTimeOffset.Now;
            var result = await Task.Run(() => IntegrityChecker.Verify(
                manifest, folder, exclude, progress: progress, cancel: token));

            // This runs after the await, back on the UI thread, so the change notices reach bound
            // controls there.
            Result = result;
            Status = result.AllGood ? "Done. Everything matches." : "Done. Differences were found.";
        }
        catch (OperationCanceledException)
        {
            Status = "Stopped. The check was not finished.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "The check could not be completed.";
            ShowMessage?.Invoke(ex.Message);
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            IsBusy = false;
        }
    }

    private void SaveCheckReport()
    {
        // CheckFolder is required because the HTML report names it; the CSV form needs only
        // Result.
        if (Result is null || Loaded is null || CheckFolder is null) return;
        var path = PickSavePath?.Invoke("Save the report", "Integrity check.html", ReportFilter);
        if (string.IsNullOrWhiteSpace(path)) return;
        WriteText(path, path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? IntegrityReport.VerifyCsv(Result)
            : IntegrityReport.VerifyHtml(Loaded, Result, CheckFolder, _checkedAt, Who, Tool));
    }

    private void RecordCheck()
    {
        // _manifestPath is needed to write the updated manifest back to the file it came from.
        if (Result is null || Loaded is null || _manifestPath is null) return;
        // Comparing with true treats a missing Confirm delegate, which yields null, the same as a
        // refusal.
        if (Confirm?.Invoke(
            "Add a line about this check to the manifest's custody log and save the manifest file again?\n\n"
            + "Only the log changes. The list of files and the list fingerprint stay exactly as they were.") != true)
        {
            return;
        }
        try
        {
            // The event is added to the in-memory manifest before saving, so if Save throws it
            // stays on Loaded and goes out with the next successful save.
            Loaded.AddEvent(_checkedAt, Who, Result.AllGood ? "Checked: all matched" : "Checked: differences found",
                CheckSummary);
            Loaded.Save(_manifestPath);
            Status = "Recorded in the manifest's custody log.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke("Couldn't update the manifest: " + ex.Message);
        }
    }

    /// <summary>Drag and drop. A folder becomes the current folder; a manifest file gets loaded.</summary>
    public void AddPaths(IEnumerable<string> paths, bool checkMode)
    {
        // Drops are ignored while a run is in progress so the folder or manifest cannot change
        // under it.
        if (IsBusy) return;
        foreach (var path in paths)
        {
            // Paths are handled in order, so with several folders the last one dropped becomes
            // current; in create mode files are ignored, and in check mode only .json files are
            // loaded.
            if (Directory.Exists(path))
            {
                if (checkMode) SetCheckFolder(path);
                else SetCreateFolder(path);
            }
            else if (checkMode && File.Exists(path) && path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                LoadManifest(path);
            }
        }
    }

    private void WriteText(string path, string text)
    {
        try
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            Status = "Saved " + Path.GetFileName(path) + ".";
            ShowMessage?.Invoke(
                "Saved " + path + "\n\n"
                + "The report lists your file names, so keep it as confidential as the folder itself.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke("Couldn't save the report: " + ex.Message);
        }
    }

    private static bool IsInside(string file, string folder)
    {
        // Appending one separator after trimming stops a folder such as C:\Docs from matching a
        // file under C:\Docs2; the comparison ignores letter case.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
