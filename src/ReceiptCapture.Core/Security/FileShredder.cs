/*
 * Destroys files for good. Each file is made writable, overwritten with random data as many times
 * as asked with every pass flushed through to the disk, emptied, given a random name and deleted,
 * never through the Recycle Bin. A folder loses its files that way and then its emptied folders,
 * deepest first, and finally itself. A link (symbolic link or junction) is removed as a link, so
 * whatever it points to is left alone. One item failing is recorded and the rest go on; a cancel
 * is honoured between files and reported as Stopped.
 */
using System.Security.Cryptography;

namespace ReceiptCapture.Core.Security;

/// <summary>How a shred is done.</summary>
public sealed class ShredOptions
{
    /// <summary>How many times each file is overwritten: 1, 3 or 7.</summary>
    public int Passes { get; init; } = 3;
}

/// <summary>Progress: files finished, files in all, and the file being shredded (null for the first report).</summary>
public sealed record ShredProgress(int FilesDone, int FilesTotal, string? CurrentPath);

/// <summary>One item that couldn't be shredded, and why.</summary>
public sealed record ShredFailure(string Path, string Reason);

/// <summary>The outcome of a run.</summary>
public sealed record ShredResult(bool Stopped, int FilesShredded, IReadOnlyList<ShredFailure> Failures);

/// <summary>Overwrites and deletes files and folders.</summary>
public static class FileShredder
{
    private const int BufferSize = 1 << 20;

    /// <summary>Synchronous; run it off the UI thread.</summary>
    public static ShredResult Shred(IReadOnlyList<string> paths, ShredOptions options, ShredGuard guard,
        IProgress<ShredProgress>? progress, CancellationToken cancel)
    {
        var failures = new List<ShredFailure>();
        var files = new List<string>();
        var links = new List<string>();
        var folders = new List<string>();

        foreach (var path in paths)
        {
            var full = Path.GetFullPath(path);
            if (guard.Check(full) is { } reason)
            {
                failures.Add(new ShredFailure(full, reason));
                continue;
            }
            try
            {
                FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
                if (info.LinkTarget is not null) links.Add(full);
                else if (info is DirectoryInfo) { folders.Add(full); Collect(full, files, links); }
                else if (info.Exists) files.Add(full);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(new ShredFailure(full, ex.Message));
            }
        }

        progress?.Report(new ShredProgress(0, files.Count, null));
        var done = 0;
        foreach (var file in files)
        {
            if (cancel.IsCancellationRequested) return new ShredResult(true, done, failures);
            progress?.Report(new ShredProgress(done, files.Count, file));
            try
            {
                ShredFile(file, Math.Clamp(options.Passes, 1, 7));
                done++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(new ShredFailure(file, ex.Message));
            }
        }
        if (cancel.IsCancellationRequested) return new ShredResult(true, done, failures);

        foreach (var link in links)
        {
            try
            {
                if (Directory.Exists(link)) Directory.Delete(link);
                else File.Delete(link);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(new ShredFailure(link, ex.Message));
            }
        }

        foreach (var folder in folders)
        {
            // Deepest first, so each folder is empty when its turn comes.
            var all = Directory.Exists(folder)
                ? Directory.EnumerateDirectories(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
                    .Append(folder).OrderByDescending(d => d.Length).ToList()
                : new List<string>();
            foreach (var directory in all)
            {
                try { Directory.Delete(directory); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (directory == folder)
                        failures.Add(new ShredFailure(folder, "Not everything inside could be shredded, so the folder was left: " + ex.Message));
                }
            }
        }

        return new ShredResult(false, done, failures);
    }

    /// <summary>Files and links below a folder, without entering linked folders.</summary>
    private static void Collect(string folder, List<string> files, List<string> links)
    {
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            if (entry.LinkTarget is not null) links.Add(entry.FullName);
            else if (entry is DirectoryInfo) Collect(entry.FullName, files, links);
            else files.Add(entry.FullName);
        }
    }

    private static void ShredFile(string path, int passes)
    {
        File.SetAttributes(path, FileAttributes.Normal);
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, BufferSize, FileOptions.WriteThrough))
        {
            var length = stream.Length;
            var buffer = new byte[(int)Math.Min(BufferSize, Math.Max(1, length))];
            for (var pass = 0; pass < passes; pass++)
            {
                stream.Position = 0;
                for (long written = 0; written < length; written += buffer.Length)
                {
                    RandomNumberGenerator.Fill(buffer);
                    stream.Write(buffer, 0, (int)Math.Min(buffer.Length, length - written));
                }
                stream.Flush(flushToDisk: true);
            }
            stream.SetLength(0);
            stream.Flush(flushToDisk: true);
        }
        // A random name leaves no trace of the old one in the folder's records.
        var renamed = Path.Combine(Path.GetDirectoryName(path)!, Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
        File.Move(path, renamed);
        File.Delete(renamed);
    }
}
