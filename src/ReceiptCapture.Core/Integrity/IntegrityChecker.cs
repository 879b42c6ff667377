using ReceiptCapture.Core.Storage;

namespace ReceiptCapture.Core.Integrity;

public sealed record VerifyResult(IReadOnlyList<VerifyItem> Items)
{
    public int Count(VerifyStatus status) => Items.Count(i => i.Status == status);
    public int Matching => Count(VerifyStatus.Matches);

    /// <summary>
    /// Everything checked out, and nothing was judged “unchecked”. A string that
    /// couldn't be hashed when the list was made still counts as all right here, because
    /// there was no fingerprint to check it against.
    /// </summary>
    public bool AllGood => Items.All(i => i.Status is VerifyStatus.Matches or VerifyStatus.NotRecorded);
}

/// <summary>
/// Makes the list, and then checks a folder against it. What the folder holds after that
/// is not a question for here.
/// </summary>
public static class IntegrityChecker
{
    /// <summary>
    /// One list covers 100,000 strings. A matter folder is nowhere near that, because that
    /// folder is a pile of work as one run, not a matter's whole record. The 100,000 is a
    /// stop against a folder of our own, a bug, or the drive's root.
    /// </summary>
    public const int MaxFiles = 100_000;

    /// <param name="folder">The folder the run's work went into.</param>
    /// <param name="tool">Which product made it.</param>
    /// <param name="createdBy">Who ran the job.</param>
    /// <param name="now">Taken from the caller. The event is when the work did, not when the folder was opened.</param>
    /// <param name="exclude">Strings to leave out, as full paths. The list itself most of all, or the second list would hash the first into itself.</param>
    /// <param name="matter">What this work was for.</param>
    /// <param name="preparedBy">The firm or person the list is prepared for.</param>
    /// <param name="notes">What was asked for, and what the firm checked.</param>
    /// <param name="cancel">A big PDF set takes a while to fingerprint. Only checked between strings.</param>
    public static IntegrityManifest Create(
        string folder,
        string tool,
        string createdBy,
        DateTimeOffset now,
        IEnumerable<string>? exclude = null,
        string matter = "",
        string preparedBy = "",
        string notes = "",
        IProgress<IntegrityProgress>? progress = null,
        CancellationToken cancel = default)
    {
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"The folder {folder} doesn't exist.");

        var files = ListFiles(folder, exclude);
        var manifest = new IntegrityManifest
        {
            Tool = tool,
            CreatedAt = now,
            CreatedBy = createdBy,
            FolderName = FolderName(folder),
            Matter = matter,
            PreparedBy = preparedBy,
            Notes = notes
        };

        // The fingerprinting is the slow part. It reads every byte, because that is the
        // only way to be sure. Done in the listing order, which is case-insensitive by path.
        for (var i = 0; i < files.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var (path, relative) = files[i];
            progress?.Report(new IntegrityProgress(relative, i, files.Count));

            try
            {
                var info = new FileInfo(path);
                manifest.Entries.Add(new ManifestEntry(relative, info.Length, Hash(path),
                    new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One string that couldn't be read doesn't fail the list. It is recorded as
                // such, so a check later can say “was never checked” and not “is missing”.
                manifest.Entries.Add(new ManifestEntry(
                    relative, 0, "", DateTimeOffset.MinValue,
                    $"couldn't be read: {ex.Message}"));
            }
        }

        progress?.Report(new IntegrityProgress("", files.Count, files.Count));
        manifest.Fingerprint = manifest.ComputeFingerprint();
        manifest.AddEvent(now, createdBy, "Created",
            $"{manifest.FileCount} file(s) recorded.");
        return manifest;
    }

    /// <summary>
    /// Checks a folder against the list. This is the honest answer to “is this bundle the
    /// same one as at the hearing”, which is done per string.
    /// </summary>
    public static VerifyResult Verify(
        IntegrityManifest manifest,
        string folder,
        IEnumerable<string>? exclude = null,
        IProgress<IntegrityProgress>? progress = null,
        CancellationToken cancel = default)
    {
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"The folder {folder} doesn't exist.");

        // Names match regardless of case, as Windows treats them, unless the folder or the list
        // holds two names that differ only in case, as a case-sensitive folder can: then each name
        // is matched exactly, so each finds its own file.
        var files = ListFiles(folder, exclude);
        var comparer = files.DistinctBy(f => f.Relative, StringComparer.OrdinalIgnoreCase).Count() == files.Count
            && manifest.Entries.DistinctBy(e => e.Path, StringComparer.OrdinalIgnoreCase).Count() == manifest.Entries.Count
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var onDisk = files.ToDictionary(f => f.Relative, f => f, comparer);
        var recorded = manifest.Entries.ToDictionary(e => e.Path, e => e, comparer);

        var items = new List<VerifyItem>();
        var done = 0;
        var total = manifest.Entries.Count;

        foreach (var entry in manifest.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(new IntegrityProgress(entry.Path, done++, total));

            if (entry.Error is not null)
            {
                items.Add(new VerifyItem(entry.Path, VerifyStatus.NotRecorded, null, null, null, null,
                    "It couldn't be read when the list was made, so it was never fingerprinted."));
                continue;
            }

            if (!onDisk.TryGetValue(entry.Path, out var file))
            {
                items.Add(new VerifyItem(entry.Path, VerifyStatus.Missing, entry.Sha256, null, entry.Size, null,
                    "It is no longer in the folder."));
                continue;
            }

            try
            {
                var now = new FileInfo(file.Path).Length;
                if (now != entry.Size)
                {
                    // Size alone changing is enough to say the file changed. Where content
                    // changes but the length doesn't, the hash catches it below.
                    items.Add(new VerifyItem(entry.Path, VerifyStatus.Changed, entry.Sha256, null,
                        entry.Size, now, $"The size changed from {ByteSize.Format(entry.Size)} to {ByteSize.Format(now)}."));
                    continue;
                }

                var hash = Hash(file.Path);
                items.Add(string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? new VerifyItem(entry.Path, VerifyStatus.Matches, entry.Sha256, hash, entry.Size, now,
                        "Unchanged.")
                    : new VerifyItem(entry.Path, VerifyStatus.Changed, entry.Sha256, hash, entry.Size, now,
                        "The contents changed (same size, different fingerprint)."));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                items.Add(new VerifyItem(entry.Path, VerifyStatus.Unreadable, entry.Sha256, null, entry.Size, null,
                    $"It couldn't be read now: {ex.Message}"));
            }
        }

        // And anything in the folder that the list doesn't know, which is the other half of
        // “changed”.
        foreach (var extra in onDisk.Values.OrderBy(f => f.Relative, StringComparer.OrdinalIgnoreCase))
        {
            if (recorded.ContainsKey(extra.Relative)) continue;
            long size = 0;
            try { size = new FileInfo(extra.Path).Length; }
            catch (IOException) { }
            items.Add(new VerifyItem(extra.Relative, VerifyStatus.Added, null, null,
                null, size, "It wasn't in the folder when the list was made."));
        }

        progress?.Report(new IntegrityProgress("", total, total));
        return new VerifyResult(items);
    }

    /// <returns>Paths in the same, stable, caseless order, relative to the folder.</returns>
    private static List<(string Path, string Relative)> ListFiles(string folder, IEnumerable<string>? exclude)
    {
        var skip = new HashSet<string>((exclude ?? Enumerable.Empty<string>()).Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);
        var list = new List<(string, string)>();
        foreach (var path in FolderWalker.EnumerateFiles(folder))
        {
            if (skip.Contains(path)) continue;
            if (list.Count >= MaxFiles)
                throw new InvalidOperationException(
                    $"That folder holds more than {MaxFiles:N0} files. Make a manifest for smaller folders.");
            list.Add((path, Path.GetRelativePath(folder, path).Replace('\\', '/')));
        }
        list.Sort((x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Item2, y.Item2));
        return list;
    }

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536,
            FileOptions.SequentialScan);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string FolderName(string folder)
    {
        var trimmed = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}
