/*
 * Writes a cleaned copy of a Word or picture file and never changes the original. CanClean checks
 * whether the extension is one it handles, CleanCopyPath picks a free destination inside an output
 * folder, and CleanFile writes the copy there. Word files are passed to DocxCleaner as a pair of
 * streams, and pictures go to ImageMetadata as whole byte arrays. When the copy is written through
 * a CreateNew stream, a destination that has been taken since CleanCopyPath checked it makes
 * CleanFile throw rather than overwrite. Any failure after the copy has been started deletes that
 * copy before the exception is passed on.
 */
using System.IO.Compression;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>Writes clean copies of files. Doesn't write the cleaning log.</summary>
public static class HiddenContentCleaner
{
    /// <summary>True for the kinds of file that can be cleaned.</summary>
    public static bool CanClean(string path)
    {
        // A null or extensionless path gives an empty extension here, and so the answer is false
        // unless ImageMetadata accepts an empty extension.
        string extension = Path.GetExtension(path);
        return extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)
               || ImageMetadata.IsSupported(extension);
    }

    /// <summary>
    /// Writes a clean copy of <paramref name="source"/> at
    /// <paramref name="destination"/>; the original is never changed. Throws if
    /// the kind of file can't be cleaned.
    /// </summary>
    public static CleanResult CleanFile(string source, string destination, CleanOptions options)
    {
        // The extension is lowercased so that ".DOCX" and ".Docx" take the same branch and reach
        // ImageMetadata in a single spelling.
        string extension = Path.GetExtension(source).ToLowerInvariant();

        // The folder the copy goes into must exist.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);

        // This flag turns true only after this call has started the destination file, so a failure
        // before that point (a missing source, an unsupported type, or CreateNew finding the name
        // taken) deletes nothing.
        bool created = false;
        try
        {
            if (extension == ".docx")
            {
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Create (never overwrite): the destination was chosen as free, but nothing
                // is then destroyed if it isn't.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
                created = true;
                // The two using declarations keep both streams open until DocxCleaner returns, and
                // they are disposed on the way out, including when it throws into the catch below.
                return DocxCleaner.Clean(input, output, options);
            }

            // An unsupported extension throws while the flag is still false, so no file is
            // deleted.
            if (!ImageMetadata.IsSupported(extension))
            {
                throw new NotSupportedException("This kind of file can't be cleaned this way.");
            }

            byte[] original = File.ReadAllBytes(source);
            // With PictureMetadata off, the copy is byte-for-byte the original, Removed is empty,
            // and there is no note.
            if (!options.PictureMetadata)
            {
                // Deliberately left untouched: still write a copy, so "select all" works.
                using (var copy = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                {
                    created = true;
                    copy.Write(original);
                }
                return new CleanResult(Array.Empty<string>());
            }

            (byte[] cleaned, IReadOnlyList<string> removed) = ImageMetadata.Strip(original, extension);
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
            {
                created = true;
                output.Write(cleaned);
            }
            // If nothing was removed, the result carries a note saying so; otherwise Note is null.
            return new CleanResult(removed, removed.Count == 0 ? "there was no metadata to remove" : null);
        }
        catch
        {
            // A clean copy is only meant to exist when the removal succeeded: a partly
            // written file must not be mistaken for one (it may still carry what was
            // being removed). A file that can't be deleted (or locked) is left in peace.
            try
            {
                if (created && File.Exists(destination))
                {
                    File.Delete(destination);
                }
            }
            catch (IOException)
            {
                // Can't be deleted (e.g. locked): the copy is left as it is.
            }
            // The bare throw rethrows the original exception with its stack, after the attempt to
            // delete the partly written copy.
            throw;
        }
    }

    /// <summary>
    /// Where a whole-file clean copy of a folder scan should go, keeping its place
    /// in the folder: "Invoice_CLEAN.pdf", or "Invoice_CLEAN (2).pdf" and so on if a
    /// file with that name already exists. Always inside
    /// <paramref name="outputFolder"/> (the caller creates it).
    /// </summary>
    public static string CleanCopyPath(string outputFolder, string relativePath, string? newExtension = null)
    {
        string fullOutput = Path.GetFullPath(outputFolder);
        // A relativePath that is only a file name has an empty folder, so the copy lands at the
        // top of the output folder.
        string folder = Path.GetDirectoryName(relativePath) ?? "";
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(relativePath);
        // If newExtension is given, it replaces the source's extension. For example, "Invoice.pdf"
        // with ".docx" becomes "Invoice_CLEAN.docx".
        string extension = newExtension ?? Path.GetExtension(relativePath);

        // GetFullPath resolves ".." segments before the containment test, so a climb such as
        // "..\..\x" is judged by where it really ends up.
        string destinationFolder = Path.GetFullPath(Path.Combine(fullOutput, folder));
        // A relative path that climbs out of the folder must not put the copy
        // back where it was taken from.
        if (!destinationFolder.StartsWith(fullOutput.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(destinationFolder, fullOutput, StringComparison.OrdinalIgnoreCase))
        {
            // The separator added to the prefix keeps a sibling such as "C:\Out2" from counting as
            // inside "C:\Out". Anything outside falls back to the root of the output folder and
            // keeps only its file name.
            destinationFolder = fullOutput;
        }
        string destination = Path.Combine(destinationFolder, nameWithoutExtension + "_CLEAN" + extension);

        // Numbering starts at 2. With "Invoice_CLEAN.pdf" and "Invoice_CLEAN (2).pdf" already
        // present, the loop tries (2), then returns "Invoice_CLEAN (3).pdf".
        int discriminator = 2;
        while (File.Exists(destination))
        {
            destination = Path.Combine(destinationFolder, $"{nameWithoutExtension}_CLEAN ({discriminator}){extension}");
            discriminator++;
        }
        return destination;
    }
}
