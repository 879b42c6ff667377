/*
 * Runs one unattended check of one file for a workflow. It hashes the file and skips it when the
 * store says this workflow already handled that hash. Otherwise it inspects hidden content, scans
 * the pages through the redaction service and scores them with the chosen compliance profile.
 * Depending on the workflow's switches, it also writes an HTML report and a clean copy that is
 * inspected again. Every verdict goes through Finish, which builds the outcome and appends a CSV
 * row to the log in the workflow's output folder. The outcome's remember flag is only passed back;
 * this class never calls MarkHandled itself.
 */
using System.IO;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.HiddenContent;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Core.Redaction;
using ReceiptCapture.Core.Storage;
using ReceiptCapture.Services;

namespace ReceiptCapture.Workflows;

/// <summary>
/// Does the checking for one workflow. No clicks, no dialogs: this is what
/// runs while nobody is looking at the screen.
/// </summary>
public sealed class WorkflowRunner
{
    /// <summary>
    /// The same page cap is used for the scan and for rebuilding a PDF clean copy.
    /// </summary>
    private const int MaxPages = 150;

    private readonly IRedactionService _service;

    public WorkflowRunner(IRedactionService service) => _service = service;

    /// <summary>
    /// Checks one file against a workflow. Returns null for a file that is gone,
    /// that this version cannot open, or that this workflow already checked at
    /// its current hash; an outcome for everything else, including a file it
    /// could not complete, so the run leaves behind a record of each one.
    /// </summary>
    public async Task<WorkflowOutcome?> RunAsync(
        Workflow wf, string path, string displayName, WorkflowStore store,
        CancellationToken cancel)
    {
        // A profile name that matches no known profile falls back to the HIPAA profile rather than
        // failing the file.
        var profile = ComplianceProfiles.All.FirstOrDefault(p => p.Name == wf.ProfileName)
                      ?? ComplianceProfiles.Hipaa;
        var terms = wf.Terms();

        if (!File.Exists(path)) return null;                          // gone; the watcher's job
        if (InputFile.Classify(path) == InputKind.Unsupported) return null;

        // Hashing runs off the calling thread. It sits outside the try below, so a hashing error
        // reaches the caller instead of becoming a logged outcome; the same holds for creating the
        // output folder.
        var sha = await Task.Run(() => FileHasher.Sha256(path), cancel);

        // Already checked by this workflow, and nothing changed since. This is
        // what keeps a run from repeating itself every time something happens
        // in a folder that is also full of files it has already dealt with.
        if (store.WasHandled(wf.Id, sha)) return null;

        // Created before any outcome is produced, because Finish writes the log file into this
        // folder.
        Directory.CreateDirectory(wf.OutputFolder);

        // A workflow runs without anyone watching, so a file it cannot tell us
        // about has to end in a recorded outcome rather than in silence. The two
        // cases that matter get said clearly; everything else says why.
        if (InputFile.IsEncryptedDocx(path))
            return Finish(wf, displayName, "Not scanned: password-protected (remove the password first)",
                0, 0, null, null, null, null, sha, remember: true);

        try
        {
            // Inspection runs only when the workflow asks for it; otherwise null is passed on to
            // the scanner and the report.
            HiddenInspection? hidden = wf.CheckHiddenContent
                ? await Task.Run(() => HiddenContentInspector.Inspect(path), cancel) : null;

            List<ScannedPage> pages;
            try
            {
                // Progress messages are thrown away, since no one is shown them.
                pages = await _service.ScanAsync(path, new Progress<string>(_ => { }),
                    MaxPages, null);
            }
            catch (PdfPasswordException)
            {
                // Remembered like an encrypted DOCX, so the same bytes are not tried again; once
                // the password is removed the file has a new hash and is checked.
                return Finish(wf, displayName, "Not scanned: the PDF needs a password", 0, 0,
                    null, null, null, null, sha, remember: true);
            }
            // The scan call receives no token, so a cancel during scanning only takes effect here,
            // after it returns.
            cancel.ThrowIfCancellationRequested();

            var result = ComplianceScanner.ScanPages(
                path, sha, pages, profile, terms, hidden, displayName);
            pages = []; // keep only the counts; the wording is not needed again

            var finished = DateTimeOffset.Now;
            string? reportPath = null;
            if (wf.SaveReports)
            {
                // The report holds this single result, and Deep is always false for workflow runs.
                var report = new ScanReport(profile, [result], finished,
                    AppInfo.Version, terms.Length, stoppedEarly: false, checkedHiddenContent: wf.CheckHiddenContent);
                // UniquePath keeps earlier reports for the same name, so a second one becomes "…
                // compliance report (2).html".
                reportPath = UniquePath(Path.Combine(wf.OutputFolder, "Reports",
                    Flat(displayName) + " - compliance report.html"));
                Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
                await File.WriteAllTextAsync(reportPath, ScanReportWriter.ToHtml(report),
                    new System.Text.UTF8Encoding(false), cancel);
            }

            // The report was already written, so a file the scanner could not complete still has
            // its report linked in the log. Remember is false here, so the next run tries the file
            // again.
            if (result.Outcome != ScanOutcome.Scanned)
                return Finish(wf, displayName, "Not scanned: " + (result.Note ?? result.StatusText),
                    0, 0, null, null, null, reportPath, sha, remember: false);

            string? cleanPath = null, cleanSha = null, still = null;
            // A clean copy is made only when hidden items were found; a file with none keeps
            // cleanPath null and its summary unchanged.
            if (wf.MakeCleanCopies && result.HiddenItems.Count > 0)
                (cleanPath, cleanSha, still) = await MakeCleanCopyAsync(wf, path, displayName, cancel);

            var summary = result.StatusText;
            // The value still is null only when the re-inspection succeeded and found nothing.
            if (cleanPath != null)
                summary += still == null ? "; clean copy made and re-checked"
                                         : "; clean copy made, but it still shows hidden content";

            return Finish(wf, displayName, summary, result.Findings.Count, result.HiddenItems.Count,
                cleanPath, cleanSha, still, reportPath, sha, remember: true);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // One awkward file does not end the run; the others still get done.
            return Finish(wf, displayName, "Not scanned: " + FirstLine(ex.Message),
                0, 0, null, null, null, null, sha, remember: false);
        }
    }

    /// <summary>
    /// Writes a cleaned copy under "Clean copies", re-inspects it and hashes it. The options built
    /// below reach only the non-PDF cleaner; PDFs are rebuilt instead, honouring KeepPdfSearchable.
    /// The third value sums up what remains: with five items left it reads "a; b; c and 2 more",
    /// and null means nothing was left.
    /// </summary>
    private async Task<(string path, string sha, string? stillHidden)> MakeCleanCopyAsync(
        Workflow wf, string path, string displayName, CancellationToken cancel)
    {
        var options = new CleanOptions
        {
            DocumentProperties = wf.CleanProperties,
            Comments = wf.CleanComments,
            TrackedChanges = wf.CleanTrackedChanges,
            HiddenText = wf.CleanHiddenText,
            Attachments = wf.CleanAttachments,
            PreviewImages = wf.CleanPreviews,
            PictureMetadata = wf.CleanPictures
        };

        var ext = Path.GetExtension(path);
        var isPdf = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        var cleanDir = Path.Combine(wf.OutputFolder, "Clean copies");
        var destination = HiddenContentCleaner.CleanCopyPath(cleanDir, displayName,
            isPdf ? ".pdf" : null);

        if (isPdf)
            await PdfRebuilder.RebuildAsync(_service, path, destination, wf.KeepPdfSearchable, MaxPages,
                new Progress<string>(_ => { }), cancel);
        else
            await Task.Run(() => HiddenContentCleaner.CleanFile(path, destination, options), cancel);

        // The copy is inspected again, so whatever is still in it gets reported.
        var after = await Task.Run(() => HiddenContentInspector.Inspect(destination), cancel);
        var left = after.Items.Select(x => x.What).ToList();
        // A copy that could not be inspected counts as something left, so the summary never
        // reports a clean result it could not confirm.
        if (!after.WasChecked) left.Add("the copy could not be re-checked (" + after.Note + ")");

        // The copy's hash is logged next to the original's, so the delivered file can be matched
        // to this run.
        var copySha = await Task.Run(() => FileHasher.Sha256(destination), cancel);
        return (destination, copySha, left.Count == 0 ? null : string.Join("; ", left.Take(3))
               + (left.Count > 3 ? $" and {left.Count - 3} more" : ""));
    }

    // Every outcome is logged where it is made.
    private WorkflowOutcome Finish(Workflow wf, string file, string result, int review, int hidden,
        string? copy, string? copySha, string? still, string? report, string sha, bool remember)
    {
        // Because every verdict passes through here, the log row and the returned outcome always
        // carry the same values.
        var outcome = new WorkflowOutcome(wf.Name, file, result, review, hidden,
            copy, copySha, still, report, sha, remember);
        AppendLog(wf, outcome);
        return outcome;
    }

    // One row per file handled, appended to the workflow's own output folder so
    // there is a record of what the unattended run did even though nobody saw it.
    private static void AppendLog(Workflow wf, WorkflowOutcome o)
    {
        try
        {
            var log = Path.Combine(wf.OutputFolder, "Workflow log.csv");
            // The BOM is written only when the file is created, since a BOM on an appended row
            // would land in the middle of the file.
            bool fresh = !File.Exists(log);
            using var w = new StreamWriter(log, append: true,
                new System.Text.UTF8Encoding(fresh)); // BOM so Excel reads accented names
            if (fresh)
                w.WriteLine(string.Join(",", LogHeader.Select(Csv)));
            // The column order must match LogHeader, so adding a field means changing both. The
            // timestamp carries its UTC offset, for example "+02:00".
            w.WriteLine(string.Join(",", new[]
            {
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                o.Workflow, o.File, o.Sha256, o.Result,
                o.ItemsToReview.ToString(), o.HiddenItems.ToString(),
                o.CleanCopy ?? "", o.CleanCopySha ?? "", o.StillHidden ?? "",
                o.Report ?? "",
                // Who ran it, and with which version.
                AppInfo.Version, Environment.UserName + "@" + Environment.MachineName
            }.Select(Csv)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must not turn a finished job into a
            // failed one, and there is no conversation left to have with anyone.
        }
    }

    private static readonly string[] LogHeader =
    [
        "When", "Workflow", "File", "File SHA-256", "Result", "Items to review",
        "Hidden-content items", "Clean copy", "Clean copy SHA-256",
        "Still hidden in copy", "Report", "Aegis Docs version", "Run by"
    ];

    // Text lands in a spreadsheet, so anything that begins with a character a
    // spreadsheet treats as a formula is neutralised rather than trusted.
    private static string Csv(string value)
    {
        // A leading =, +, -, @, tab or carriage return gets an apostrophe, so "=SUM(A1)" is stored
        // as the text "'=SUM(A1)".
        if (value.Length > 0 && "=+-@\t\r".Contains(value[0])) value = "'" + value;
        // Every field is quoted and its inner quotes are doubled, so a"b becomes "a""b"; this
        // keeps commas and line breaks inside one cell.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static string Flat(string name)
    {
        // Turns a display name into a single file name: slashes become "-", other invalid
        // characters "_", and anything past 120 characters is cut. For example, "Clients/a?.docx"
        // becomes "Clients-a_.docx".
        var s = name.Replace('\\', '-').Replace('/', '-');
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 120 ? s[..120] : s;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Counts up from 2 until a free name is found: "x.html" gives "x (2).html", then "x
        // (3).html".
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static string FirstLine(string message)
    {
        // Keeps the log's Result column to one line of at most 140 characters, plus an ellipsis
        // when cut.
        var line = message.Split('\n')[0].Trim();
        return line.Length <= 140 ? line : line[..140] + "…";
    }
}
