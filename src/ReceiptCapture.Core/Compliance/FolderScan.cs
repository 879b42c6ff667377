/*
 * Lists the files under a folder, and optionally its subfolders, that the input classifier
 * accepts, in a stable case-insensitive path order. It stops once a cap is reached. Each file
 * comes back with its full path and its path relative to the folder, along with a count of
 * unsupported files and whether the cap cut the list short.
 */
namespace ReceiptCapture.Core.Compliance;

/// <summary>A file picked up while walking a folder.</summary>
public sealed record FolderFile(string FullPath, string RelativePath);

/// <summary>The result of walking a folder for files to scan.</summary>
public sealed record FolderListing(
    IReadOnlyList<FolderFile> Files,
    int UnsupportedFiles,
    bool WasCapped);

/// <summary>
/// Walks a folder, choosing which files to scan.
/// </summary>
public static class FolderScan
{
    /// <summary>Default cap on the number of files collected in one folder run.</summary>
    public const int DefaultMaxFiles = 2000;

    /// <summary>
    /// Collects scannable files under a folder, skipping hidden and system files,
    /// Word lock files and files of an unsupported kind.
    /// </summary>
    public static FolderListing Enumerate(string folder, bool includeSubfolders, int maxFiles = DefaultMaxFiles)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = includeSubfolders,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
            MatchCasing = MatchCasing.CaseInsensitive,
        };

        var collected = new List<FolderFile>();
        var unsupported = 0;
        var capped = false;

        // Sorting buffers the whole enumeration first, so the same files are chosen on every run
        // and the cap keeps the first maxFiles by path.
        foreach (var path in Directory.EnumerateFiles(folder, "*", options).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(path);
            if (name.StartsWith("~$", StringComparison.Ordinal))
                continue; // Word lock files

            if (ReceiptCapture.Core.Redaction.InputFile.Classify(path) == ReceiptCapture.Core.Redaction.InputKind.Unsupported)
            {
                unsupported++;
                continue;
            }

            // The cap is checked only after a file passes the classifier, so unsupported files
            // never count toward it. WasCapped is true only when at least one more supported file
            // was left out: with maxFiles 2 and exactly two supported files it stays false. The
            // unsupported count stops growing once the loop breaks.
            if (collected.Count >= maxFiles)
            {
                capped = true;
                break;
            }

            collected.Add(new FolderFile(path, Path.GetRelativePath(folder, path)));
        }

        return new FolderListing(collected, unsupported, capped);
    }
}
