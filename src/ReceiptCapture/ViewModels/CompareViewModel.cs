/*
 * Lets the user pick an original and a revised document, reads both into word tokens, compares
 * them and turns the result into an HTML report. Files arrive from the picker, from drag-and-drop
 * or by swapping, and the picker and drop paths go through SetFile, which clears any earlier
 * result. CompareAsync loads each file, compares the token keys on a worker thread, hashes both
 * files, and then stores the tokens, the diff and the file info together. OpenReport and
 * SaveReport build the HTML from those stored values on demand, so they do nothing until a
 * comparison has finished. Dialogs and messages are reached only through the delegate properties
 * the view sets.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Comparison;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Core.Redaction;
using ReceiptCapture.Core.Storage;
using ReceiptCapture.Services;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// Compares two documents, word by word (Compare tool). Nothing about them is sent
/// anywhere: PDFs are read with the same local text reader the Review tool uses (their
/// pages, or OCR for scans), Word files directly, text files as they are.
/// </summary>
public sealed class CompareViewModel : ObservableObject
{
    /// <summary>
    /// Lowercase extensions with the dot that SetFile accepts. LoadAsync treats everything other
    /// than .docx and .txt as PDF, which holds because only these three get through.
    /// </summary>
    private static readonly string[] Supported = [".pdf", ".docx", ".txt"];

    private readonly IRedactionService _service;

    private string? _originalPath;
    private string? _revisedPath;

    private bool _isBusy;
    private bool _changesOnly = true;
    private bool _ignoreCase;
    private string _status = "Choose the original document and the revised one, then press Compare.";
    private string _summary = "";

    /// <summary>
    /// These four are set together at the end of a successful CompareAsync and cleared together by
    /// ForgetResult. BuildHtml needs all of them, while HasResult looks only at _diff.
    /// </summary>
    private List<TextToken>? _tokensOriginal;
    private List<TextToken>? _tokensRevised;
    private DiffResult? _diff;
    private ComparisonInfo? _info;
    /// <summary>
    /// Temp file used by Open report. It is named on first use, and every later open from this view
    /// model overwrites it.
    /// </summary>
    private string? _openedReport;

    public CompareViewModel(IRedactionService service)
    {
        _service = service;
        // Every command is disabled while a comparison runs. Compare also needs both files, and
        // the two report commands need a finished result.
        ChooseOriginalCommand = new RelayCommand(() => Choose(original: true), () => !IsBusy);
        ChooseRevisedCommand = new RelayCommand(() => Choose(original: false), () => !IsBusy);
        SwapCommand = new RelayCommand(Swap, () => !IsBusy && (_originalPath != null || _revisedPath != null));
        ClearCommand = new RelayCommand(Clear, () => !IsBusy && (_originalPath != null || _revisedPath != null));
        CompareCommand = new RelayCommand(async () => await CompareAsync(), () => !IsBusy && _originalPath != null && _revisedPath != null);
        OpenReportCommand = new RelayCommand(OpenReport, () => HasResult && !IsBusy);
        SaveReportCommand = new RelayCommand(SaveReport, () => HasResult && !IsBusy);
    }

    /// <summary>
    /// Set by the view; when it is null, messages are dropped silently.
    /// </summary>
    public Action<string>? ShowMessage { get; set; }
    /// <summary>Asks the user for one file to use (null when cancelled).</summary>
    public Func<string?>? PickFile { get; set; }
    /// <summary>Asks where to save the report (null when cancelled).</summary>
    public Func<string, string?>? PickSavePath { get; set; }

    /// <summary>Asks for the password of a PDF that is password-protected: (file name, was-previous-attempt-wrong) → password, or null to cancel.</summary>
    public Func<string, bool, string?>? AskPassword { get; set; }

    public string OriginalText => _originalPath is null ? "Drop or choose the original" : Path.GetFileName(_originalPath);
    public string RevisedText => _revisedPath is null ? "Drop or choose the revised version" : Path.GetFileName(_revisedPath);
    public string? OriginalFolder => _originalPath is null ? null : Path.GetDirectoryName(_originalPath);
    public string? RevisedFolder => _revisedPath is null ? null : Path.GetDirectoryName(_revisedPath);

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public bool HasResult => _diff is not null;

    public bool ChangesOnly { get => _changesOnly; set => SetProperty(ref _changesOnly, value); }
    public bool IgnoreCase { get => _ignoreCase; set => SetProperty(ref _ignoreCase, value); }

    public ICommand ChooseOriginalCommand { get; }
    public ICommand ChooseRevisedCommand { get; }
    public ICommand SwapCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CompareCommand { get; }
    public ICommand OpenReportCommand { get; }
    public ICommand SaveReportCommand { get; }

    private void Choose(bool original)
    {
        // A null PickFile, or a cancelled or blank answer, leaves both slots untouched.
        var path = PickFile?.Invoke();
        if (!string.IsNullOrWhiteSpace(path))
        {
            SetFile(path, original);
        }
    }

    /// <summary>Adds dropped files: the first fills the original (then the revised), the second too when two are dropped.</summary>
    public void AddPaths(IEnumerable<string> paths)
    {
        // Drops during a comparison are ignored, so the files being read stay the ones shown.
        if (IsBusy)
        {
            return;
        }

        // Paths that are not existing files, such as folders, are dropped first; with three files
        // left, only the first two are used.
        var files = paths.Where(File.Exists).ToList();
        if (files.Count == 0)
        {
            return;
        }

        if (files.Count >= 2)
        {
            SetFile(files[0], original: true);
            SetFile(files[1], original: false);
        }
        else
        {
            // A single file fills the original while it is empty, otherwise the revised. Dropping
            // a.pdf and then b.pdf fills both, and a third single drop replaces the revised.
            SetFile(files[0], original: _originalPath is null);
        }
    }

    private void SetFile(string path, bool original)
    {
        // Lowercased so report.PDF is accepted; a name with no extension gives an empty string and
        // the general message.
        var format = Path.GetExtension(path).ToLowerInvariant();
        if (!Supported.Contains(format))
        {
            ShowMessage?.Invoke(format is ".doc" or ".rtf"
                ? Path.GetFileName(path) + " is an older Word format. Open it in Word, save a copy as .docx (or PDF), and use that copy."
                : Path.GetFileName(path) + " can't be compared. Choose a PDF, a Word document (.docx) or a text file (.txt).");
            // A rejected file leaves its slot and any earlier result as they were; when two files
            // were dropped, the other one can still be set.
            return;
        }

        if (original)
        {
            _originalPath = path;
        }
        else
        {
            _revisedPath = path;
        }

        // Any new file makes the stored result stale, so it is cleared before the names are
        // refreshed.
        ForgetResult();
        RaiseFiles();
        Status = _originalPath is not null && _revisedPath is not null
            ? "Ready. Press Compare."
            : "Now choose the other document.";
    }

    private void Swap()
    {
        (_originalPath, _revisedPath) = (_revisedPath, _originalPath);
        ForgetResult();
        RaiseFiles();
    }

    private void Clear()
    {
        _originalPath = null;
        _revisedPath = null;
        ForgetResult();
        RaiseFiles();
        Status = "Choose the original document and the revised one, then press Compare.";
    }

    private void ForgetResult()
    {
        _tokensOriginal = _tokensRevised = null;
        _diff = null;
        _info = null;
        Summary = "";
        OnPropertyChanged(nameof(HasResult));
    }

    private void RaiseFiles()
    {
        OnPropertyChanged(nameof(OriginalText));
        OnPropertyChanged(nameof(RevisedText));
        OnPropertyChanged(nameof(OriginalFolder));
        OnPropertyChanged(nameof(RevisedFolder));
    }

    private async Task CompareAsync()
    {
        if (_originalPath is null || _revisedPath is null) return;
        // Copied so that both reads, the hashes and the report info use the same two paths across
        // the awaits below.
        var originalPath = _originalPath;
        var revisedPath = _revisedPath;

        IsBusy = true;
        // Cleared before reading, so a cancelled or failed run leaves no result from the earlier
        // pair.
        ForgetResult();
        try
        {
            // A Progress created here reports back on the UI thread, so the reader can update
            // Status from its own work.
            var progress = new Progress<string>(text => Status = text);
            Status = "Reading " + Path.GetFileName(originalPath) + "…";
            var original = await LoadAsync(originalPath, progress);
            // Null means the password dialog was cancelled, and the second file is then not read.
            if (original is null) { Status = "Cancelled."; return; }

            Status = "Reading " + Path.GetFileName(revisedPath) + "…";
            var revised = await LoadAsync(revisedPath, progress);
            if (revised is null) { Status = "Cancelled."; return; }

            // Either side having no words stops the run here; when both are empty, the message
            // names the original.
            if (original.Count == 0 || revised.Count == 0)
            {
                var unreadable = original.Count == 0 ? Path.GetFileName(originalPath) : Path.GetFileName(revisedPath);
                Status = "Nothing to compare.";
                ShowMessage?.Invoke("No text was found in " + unreadable + ". It may be blank, or a scan the reader couldn't make out.");
                return;
            }

            Status = "Comparing…";
            // Read once so the keys and the note below follow the same setting even if the box
            // changes during the run. Changing it later does not clear the result, so Compare must
            // be pressed again for the new setting to apply.
            var ignoreCase = IgnoreCase;
            var diff = await Task.Run(() => TextDiff.Compare(
                original.Select(t => DocumentText.Key(t.Text, ignoreCase)).ToList(),
                revised.Select(t => DocumentText.Key(t.Text, ignoreCase)).ToList(),
                TextDiff.DefaultMaxChanges));

            // Both files are hashed from disk on a worker thread after reading, and the hashes are
            // stored with the file sizes in the report info.
            var (oldHash, newHash) = await Task.Run(() => (FileHasher.Sha256(originalPath), FileHasher.Sha256(revisedPath)));

            var notes = new List<string>();
            var oldIsPdf = Path.GetExtension(originalPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            var newIsPdf = Path.GetExtension(revisedPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            if (oldIsPdf || newIsPdf)
            {
                // The extra sentence is added only when exactly one side is a PDF.
                notes.Add("PDF text was read from the page images with the computer's text recognition (OCR), so a few differences may be reading mistakes rather than real changes."
                    + (oldIsPdf != newIsPdf ? " Comparing a PDF with a Word file is the least reliable pairing: line breaks, headers and page numbers can show up as changes." : ""));
            }
            if (ignoreCase)
            {
                notes.Add("Capital and small letters were treated as the same.");
            }

            // Results are stored only after every step above has succeeded, so BuildHtml never
            // sees a partial set.
            _tokensOriginal = original;
            _tokensRevised = revised;
            _diff = diff;
            _info = new ComparisonInfo(
                OriginalName: Path.GetFileName(originalPath),
                OriginalSha256: oldHash,
                OriginalBytes: new FileInfo(originalPath).Length,
                RevisedName: Path.GetFileName(revisedPath),
                RevisedSha256: newHash,
                RevisedBytes: new FileInfo(revisedPath).Length,
                GeneratedAt: DateTimeOffset.Now,
                AppVersion: AppInfo.Version,
                Notes: notes);

            var summary = ComparisonReport.Summarize(original, revised, diff);
            // N0 adds group separators in the current culture, so 1234 becomes 1,234, and :0
            // rounds the similarity, so 87.6 becomes 88.
            Summary = summary.Identical
                ? "No differences. The two documents read exactly the same."
                : $"{summary.WordsRemoved:N0} word(s) removed, {summary.WordsAdded:N0} added, in {summary.ParagraphsChanged:N0} paragraph(s). "
                  + $"The texts are about {summary.SimilarityPercent:0}% alike."
                  + (summary.TooDifferent ? " They are very different, so the marking is coarse." : "");
            Status = "Done. Open the report to see every change.";
            // HasResult is computed from _diff, so its change is raised here by hand for the view
            // and the report commands.
            OnPropertyChanged(nameof(HasResult));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            Status = "The comparison stopped because of a problem.";
            ShowMessage?.Invoke(exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Reads any supported file into text with the document-comparison reader (null when cancelled in dialog).</summary>
    private async Task<List<TextToken>?> LoadAsync(string path, IProgress<string> progress)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var name = Path.GetFileName(path);

        if (extension == ".docx")
        {
            // An encrypted .docx is refused with an explanation, which CompareAsync catches as an
            // InvalidOperationException and shows to the user.
            if (InputFile.IsEncryptedDocx(path))
            {
                throw new InvalidOperationException(name + " is password-protected. In Word, remove the password (File > Info > Protect Document), save a copy, and compare that copy.");
            }
            return await Task.Run(() => DocumentText.FromParagraphs(DocxText.ReadParagraphs(path)));
        }

        if (extension == ".txt")
        {
            // Each line of a text file goes to FromParagraphs as one paragraph.
            return await Task.Run(() => DocumentText.FromParagraphs(System.IO.File.ReadAllLines(path)));
        }

        // Starts with no password. Each PdfPasswordException asks the user and retries with the
        // answer, until the read succeeds, the user cancels, or another exception escapes to
        // CompareAsync.
        string? password = null;
        while (true)
        {
            try
            {
                // Puts the file name in front of each message from the reader, so the text reads
                // "b.pdf: " followed by whatever it reports.
                var relay = new Progress<string>(text => progress.Report(name + ": " + text));
                var pages = await _service.ReadPageTextsAsync(path, relay, password);
                return DocumentText.FromPages(pages);
            }
            catch (PdfPasswordException exception)
            {
                // WrongPassword lets the dialog tell a first request apart from a retry after a
                // rejected password.
                var answer = AskPassword?.Invoke(name, exception.WrongPassword);
                // An empty answer counts as cancel, so an empty password is never tried.
                if (string.IsNullOrEmpty(answer))
                {
                    return null;
                }
                password = answer;
            }
        }
    }

    /// <summary>The report for what is compared now, or null when there is no result.</summary>
    private string? BuildHtml()
    {
        // ChangesOnly is read on each call, so toggling it changes the next opened or saved report
        // without comparing again.
        return _info is not null && _tokensOriginal is not null && _tokensRevised is not null && _diff is not null
            ? ComparisonReport.ToHtml(_info, _tokensOriginal, _tokensRevised, _diff, ChangesOnly)
            : null;
    }

    private void OpenReport()
    {
        var html = BuildHtml();
        if (html is null) return;
        try
        {
            Directory.CreateDirectory(AppPaths.TempDir);
            // Uses the first eight hex characters of a new GUID in the name. The name is kept, so
            // repeated opens reuse one file.
            _openedReport ??= Path.Combine(AppPaths.TempDir, "comparison-" + Guid.NewGuid().ToString("N")[..8] + ".html");
            // UTF8Encoding(false) writes UTF-8 with no byte order mark; SaveReport writes the same
            // way.
            File.WriteAllText(_openedReport, html, new System.Text.UTF8Encoding(false));
            // UseShellExecute hands the file to the program Windows associates with .html.
            Process.Start(new ProcessStartInfo(_openedReport) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowMessage?.Invoke("Couldn't open the report: " + exception.Message + "\n\nUse Save report… instead and open the saved file.");
        }
    }

    private void SaveReport()
    {
        var html = BuildHtml();
        if (html is null) return;

        // The argument is the file name suggested in the save dialog.
        var path = PickSavePath?.Invoke("Document comparison.html");
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            File.WriteAllText(path, html, new System.Text.UTF8Encoding(false));
            Status = "Saved " + Path.GetFileName(path) + ".";
            ShowMessage?.Invoke("Saved " + path + "\n\nThe report contains the full text of your documents, so keep it as confidential as they are.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke("Couldn't save the report: " + exception.Message);
        }
    }
}
