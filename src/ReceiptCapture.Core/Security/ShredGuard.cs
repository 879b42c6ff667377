/*
 * Keeps the shredder away from places whose loss would break the computer or wipe out a person's
 * work at one stroke: a drive's root, the Windows and program folders, and the user's profile and
 * main folders. Those are refused as a whole, and so is any folder that holds one of them; the files
 * and folders inside them may be shredded.
 */
namespace ReceiptCapture.Core.Security;

/// <summary>Decides whether a path may be shredded.</summary>
public sealed class ShredGuard
{
    private readonly List<(string Folder, string Reason)> _protected;

    private ShredGuard(IEnumerable<(string Folder, string Reason)> folders)
    {
        _protected = folders
            .Where(f => !string.IsNullOrWhiteSpace(f.Folder))
            .Select(f => (Normalize(f.Folder), f.Reason))
            .ToList();
    }

    /// <summary>The folders of this computer and this user.</summary>
    public static ShredGuard Default { get; } = new(DefaultFolders());

    /// <summary>Null when <paramref name="fullPath"/> may be shredded, otherwise the reason it may not.</summary>
    public string? Check(string fullPath)
    {
        var path = Normalize(fullPath);
        var root = Path.GetPathRoot(path);
        if (!string.IsNullOrEmpty(root) && string.Equals(Normalize(root), path, StringComparison.OrdinalIgnoreCase))
            return "That is a whole drive. Shred the files or folders on it instead.";
        foreach (var (folder, reason) in _protected)
            if (string.Equals(folder, path, StringComparison.OrdinalIgnoreCase))
                return reason;
        // A folder above a protected one, such as the one that holds the profile, would take it along.
        foreach (var (folder, _) in _protected)
            if (folder.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return $"That folder holds {folder}, which may not be shredded. Shred the files or folders beside it instead.";
        return null;
    }

    private static IEnumerable<(string, string)> DefaultFolders()
    {
        const string system = "That folder belongs to Windows or your programs, and shredding it would break the computer.";
        const string main = "That is one of your main folders. Shred the files inside it instead.";
        string Special(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
        var profile = Special(Environment.SpecialFolder.UserProfile);

        yield return (Special(Environment.SpecialFolder.Windows), system);
        yield return (Special(Environment.SpecialFolder.ProgramFiles), system);
        yield return (Special(Environment.SpecialFolder.ProgramFilesX86), system);
        yield return (Special(Environment.SpecialFolder.CommonApplicationData), system);
        yield return (profile, "That is your whole user folder. Shred the files inside it instead.");
        yield return (Special(Environment.SpecialFolder.MyDocuments), main);
        yield return (Special(Environment.SpecialFolder.DesktopDirectory), main);
        yield return (Special(Environment.SpecialFolder.MyPictures), main);
        yield return (Special(Environment.SpecialFolder.MyMusic), main);
        yield return (Special(Environment.SpecialFolder.MyVideos), main);
        if (profile.Length > 0)
        {
            yield return (Path.Combine(profile, "Downloads"), main);
            yield return (Path.Combine(profile, "OneDrive"), main);
        }
        yield return (Environment.GetEnvironmentVariable("OneDrive") ?? "", main);
    }

    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A root such as "C:\" or "/" keeps its separator.
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? full : trimmed;
    }
}
