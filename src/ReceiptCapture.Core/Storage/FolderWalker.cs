/*
 * Lists every file below a folder, one at a time, for the integrity check and the shredder's size
 * count. Links to other folders are listed as nothing and never entered, so a junction can't lead
 * the walk out of the folder the person chose or round in a loop.
 */
namespace ReceiptCapture.Core.Storage;

/// <summary>A lazy, recursive walk over the files of a folder.</summary>
public static class FolderWalker
{
    /// <summary>
    /// The full path of each file under <paramref name="folder"/>, subfolders included. Folders
    /// that are links (symbolic links or junctions) are skipped rather than followed.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(string folder)
    {
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(folder));
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(current))
                yield return file;
            foreach (var sub in Directory.EnumerateDirectories(current))
            {
                if (new DirectoryInfo(sub).LinkTarget is not null) continue;
                pending.Push(sub);
            }
        }
    }
}
