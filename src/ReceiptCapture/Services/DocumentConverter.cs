/*
 * Converts a Word document into a PDF at a fixed path inside the output folder. It tries Word over
 * COM first and LibreOffice second, and turns every failure into an InvalidOperationException
 * whose message the user can act on. ToPdfAsync rejects encrypted files up front, then runs both
 * attempts on a pool thread under one three-minute limit. Each attempt adds a sentence to a shared
 * list of problems, and that list becomes the body of the final error when neither attempt
 * produces the file. Word objects are always closed, quit and released in a finally block, and
 * LibreOffice is killed if it outlives its wait.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Services;

/// Turns a .docx into a .pdf using whatever's on the machine.
///
/// Preferred: Microsoft Word, driven over COM. Word does the rendering and
/// keeps its own text layer, which is what makes type-to-find work.
///
/// Fallback: LibreOffice --headless, if installed.
///
/// Both paths fail loudly if the conversion doesn't pan out, because the
/// alternative is a silently empty queue.
public static class DocumentConverter
{
    /// <summary>
    /// Used both as the overall limit in ToPdfAsync and as LibreOffice's own WaitForExit limit.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Returns the path of converted.pdf in outputFolder on success, and throws
    /// InvalidOperationException on encryption, on timeout, or when both converters fail.
    /// </summary>
    public static async Task<string> ToPdfAsync(string inputPath, string outputFolder)
    {
        string name = Path.GetFileName(inputPath);

        // Word would open a dialog here, and then this method would sit there
        // waiting for a conversion that never starts. Say so, quickly.
        if (InputFile.IsEncryptedDocx(inputPath))
        {
            throw new InvalidOperationException(
                $"{name} is password-protected. In Word, remove the password " +
                $"(File > Info > Protect Document > Encrypt with Password), save " +
                $"a copy, and open that copy here.");
        }

        // The name is fixed whatever the input is called, so both converters must end with the PDF
        // here, which is why each success is also checked with File.Exists.
        string target = Path.Combine(outputFolder, "converted.pdf");

        // Filled on the worker thread and read only after the worker has finished, since the
        // timeout branch throws without touching it.
        var problems = new List<string>();
        // LibreOffice runs only when Word reports failure, or reports success without the file
        // appearing.
        Task<bool> work = Task.Run(() =>
        {
            if (TryWord(inputPath, target, problems) && File.Exists(target))
                return true;
            if (TryLibreOffice(inputPath, outputFolder, target, problems)
                && File.Exists(target))
                return true;
            return false;
        });

        // WhenAny returns whichever task finishes first; if that is the delay, the worker is
        // abandoned rather than cancelled and may keep running after this throws.
        if (await Task.WhenAny(work, Task.Delay(Timeout)) != work)
        {
            throw new InvalidOperationException(
                $"Converting {name} took more than {Timeout.TotalMinutes:0} minutes, " +
                $"so it was given up on. Word may still be running in the background; " +
                $"you can close it from Task Manager.");
        }

        // The worker has already completed here, so this await just reads its result.
        if (await work) return target;

        // Each problem is one attempt's reason, for example Word not being installed followed by
        // LibreOffice not being installed.
        throw new InvalidOperationException(
            $"Couldn't turn {name} into a PDF.\n\n" +
            $"{string.Join("\n", problems)}\n\n" +
            $"Opening Word documents here needs Microsoft Word (or LibreOffice) " +
            $"installed on this PC. Or open the file in any program, save or print " +
            $"it as a PDF, and open that PDF here.");
    }

    // --- Word ---------------------------------------------------------------

    private static bool TryWord(string input, string target, List<string> problems)
    {
        // Null when nothing is registered under this ProgID, which is reported as Word not being
        // installed.
        Type? wordType = Type.GetTypeFromProgID("Word.Application");
        if (wordType is null)
        {
            problems.Add("Microsoft Word doesn't seem to be installed.");
            return false;
        }

        // Declared outside the try so the finally block can close and release whatever was created
        // before a failure.
        object? application = null;
        object? document = null;
        try
        {
            application = Activator.CreateInstance(wordType);
            dynamic app = application!;

            app.Visible = false;
            app.DisplayAlerts = 0;
            // Don't run any macro in a document we're only looking at.
            app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable

            dynamic docs = app.Documents;
            // A throwaway password: an encrypted file fails instead of prompting.
            document = docs.Open(FileName: input, ConfirmConversions: false, ReadOnly: true,
                                 AddToRecentFiles: false,
                                 PasswordDocument: Guid.NewGuid().ToString("N"),
                                 Visible: false);

            dynamic doc = document!;

            // 17 = wdExportFormatPDF. CreateBookmarks 0 = off: Word builds a
            // bookmark per heading, which on a long report outweighs the text
            // itself. #page= gets us where we're going just as well.
            doc.ExportAsFixedFormat(
                OutputFileName: target,
                ExportFormat: 17,
                OpenAfterExport: false,
                OptimizeFor: 0,
                Range: 0, Item: 0, IncludeDocProps: false,
                KeepIRM: false,
                CreateBookmarks: 0,
                DocStructureTags: false,
                BitmapMissingFonts: true,
                UseISO19005_1: false);

            // This only means ExportAsFixedFormat returned; the caller still checks that the file
            // exists.
            return true;
        }
        catch (Exception ex)
        {
            // FirstLine cuts the exception message to its first line, at most 200 characters.
            problems.Add($"Word couldn't convert it ({FirstLine(ex.Message)}). " +
                         $"If the file is password-protected, remove the password first.");
            return false;
        }
        finally
        {
            // Close and Quit are wrapped separately so that a failure in one still lets the other
            // and both releases run; false tells Word not to save.
            try { (document as dynamic)?.Close(false); } catch (Exception) { }
            try { (application as dynamic)?.Quit(false); } catch (Exception) { }
            // The document is released before the application, the reverse of the order they were
            // created in.
            Release(document);
            Release(application);
        }
    }

    // --- LibreOffice --------------------------------------------------------

    private static bool TryLibreOffice(string input, string outputFolder,
                                       string target, List<string> problems)
    {
        string? soffice = FindLibreOffice();
        if (soffice is null)
        {
            problems.Add("LibreOffice doesn't seem to be installed either.");
            return false;
        }

        try
        {
            // Its own profile, so it works alongside one that's already open.
            string profile = new Uri(Path.Combine(outputFolder, "lo-profile")).AbsoluteUri;

            var psi = new ProcessStartInfo(soffice)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each entry as its own argument, so paths containing spaces reach
            // soffice intact.
            psi.ArgumentList.Add("-env:UserInstallation=" + profile);
            psi.ArgumentList.Add("--headless");
            psi.ArgumentList.Add("--norestore");
            psi.ArgumentList.Add("--convert-to");
            psi.ArgumentList.Add("pdf");
            psi.ArgumentList.Add("--outdir");
            psi.ArgumentList.Add(outputFolder);
            psi.ArgumentList.Add(input);

            using Process? process = Process.Start(psi);
            if (process is null)
            {
                problems.Add("LibreOffice wouldn't start.");
                return false;
            }

            // Blocks this pool thread for up to the shared limit; if it expires, the whole process
            // tree is killed so no headless child keeps running.
            if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
            {
                try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                problems.Add("LibreOffice took too long.");
                return false;
            }

            // It writes <output-name>.pdf alongside, keeping the base name.
            string produced = Path.Combine(
                outputFolder,
                Path.GetFileNameWithoutExtension(input) + ".pdf");

            // The exit code is never read, so the presence of the output file is the only test of
            // success.
            if (!File.Exists(produced))
            {
                problems.Add("LibreOffice ran but didn't produce a PDF.");
                return false;
            }

            // Overwrite replaces a converted.pdf that is already there; for an input named
            // converted.docx, produced and target are the same path.
            File.Move(produced, target, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            problems.Add($"LibreOffice couldn't convert it ({FirstLine(ex.Message)}).");
            return false;
        }
    }

    /// <summary>
    /// Only the standard LibreOffice folder under Program Files and Program Files (x86) is checked,
    /// and the first soffice.exe found is returned; PATH is not searched.
    /// </summary>
    private static string? FindLibreOffice()
    {
        string[] roots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        // GetFolderPath returns an empty string for a folder that doesn't exist on this system, so
        // such roots are skipped.
        foreach (string root in roots.Where(r => !string.IsNullOrEmpty(r)))
        {
            string candidate = Path.Combine(root, "LibreOffice", "program", "soffice.exe");
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    // --- COM hygiene --------------------------------------------------------

    private static void Release(object? comObject)
    {
        // Only runtime-callable wrappers can be released, so null and non-COM objects are skipped;
        // FinalReleaseComObject drops every reference at once.
        if (comObject is not null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
        {
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(comObject); }
            catch (Exception) { }
        }
    }

    private static string FirstLine(string text)
    {
        // Splitting on either newline character keeps only the text before the first line break;
        // for example, a 250-character line becomes its first 200 characters plus an ellipsis.
        string line = text.Split('\n', '\r')[0].Trim();
        return line.Length <= 200 ? line : line[..200] + "…";
    }
}
