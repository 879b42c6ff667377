/*
 * Tests FileShredder.Shred under ShredGuard.Default in three cases: a folder tree plus a read-only
 * file in one call, the guard refusing a drive root and main profile folders, and a cancel taking
 * effect between files. Progress goes through a synchronous IProgress, so every report is in the
 * list, in order, before Shred returns. A libc hard link gives a second name for a file's data,
 * which shows whether its bytes were overwritten or only unlinked.
 */
using System.Runtime.InteropServices;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture.Core.Tests;

public class ShredderTests
{
    [Fact]
    public void A_folder_is_shredded_with_its_files_and_subfolders_but_not_what_a_link_points_to()
    {
        using var temp = new TempFolder();
        var folder = Directory.CreateDirectory(temp.File("case")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "deep", "deeper"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "secret one");
        File.WriteAllText(Path.Combine(folder, "deep", "deeper", "b.txt"), "secret two");
        var single = temp.File("single.txt");
        File.WriteAllText(single, "secret three");
        // Marked read-only; the test still expects it removed with no failures.
        File.SetAttributes(single, FileAttributes.ReadOnly);
        // A second name for the same data: a plain delete would leave the secret readable there.
        var witness = temp.File("witness");
        // link returns 0 on success. Any other result means the witness was never created, and the
        // check on it below would prove nothing.
        Assert.Equal(0, link(Path.Combine(folder, "a.txt"), witness));
        var outside = Directory.CreateDirectory(temp.File("keep")).FullName;
        File.WriteAllText(Path.Combine(outside, "kept.txt"), "keep me");
        // A symbolic link inside the shredded folder points at a folder outside it; the kept file
        // there must survive.
        Directory.CreateSymbolicLink(Path.Combine(folder, "link"), outside);
        var reports = new List<ShredProgress>();

        var result = FileShredder.Shred(new[] { folder, single }, new ShredOptions { Passes = 1 }, ShredGuard.Default,
            new SyncProgress<ShredProgress>(reports.Add), CancellationToken.None);

        Assert.False(result.Stopped);
        Assert.Empty(result.Failures);
        // Three files are counted: a.txt, b.txt and single.txt. The symbolic link isn't counted as
        // a shredded file.
        Assert.Equal(3, result.FilesShredded);
        Assert.False(Directory.Exists(folder));
        Assert.False(File.Exists(single));
        Assert.Equal("keep me", File.ReadAllText(Path.Combine(outside, "kept.txt")));
        // The witness shares a.txt's data, so its content no longer holding the secret shows the
        // bytes were overwritten in place.
        Assert.DoesNotContain("secret", File.ReadAllText(witness));
        // The first report, sent before any file is touched, is 0 of 3 with no path. Four reports
        // arrive in all for the three files.
        Assert.Equal(new ShredProgress(0, 3, null), reports[0]);
        Assert.Equal(4, reports.Count);
    }

    [Fact]
    public void The_guard_refuses_a_drive_root_main_folders_and_what_holds_them_but_allows_files_inside()
    {
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The folder above the profile, or above the shared data folder where the profile sits at the root.
        var holder = Path.GetDirectoryName(home)!;
        if (holder == root)
            holder = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))!;

        // Check returns null to allow a path and a message to refuse it. The profile path must
        // still be refused when it has a trailing separator.
        Assert.NotNull(ShredGuard.Default.Check(root));
        Assert.NotNull(ShredGuard.Default.Check(home + Path.DirectorySeparatorChar));
        Assert.NotNull(ShredGuard.Default.Check(Path.Combine(home, "Downloads")));
        // A file inside a refused folder is allowed.
        Assert.Null(ShredGuard.Default.Check(Path.Combine(home, "Downloads", "old.pdf")));
        Assert.StartsWith("That folder holds", ShredGuard.Default.Check(holder));

        var result = FileShredder.Shred(new[] { root }, new ShredOptions(), ShredGuard.Default, null, CancellationToken.None);
        // A refused path comes back as a failure for that path rather than as an exception.
        Assert.Equal(root, Assert.Single(result.Failures).Path);
    }

    [Fact]
    public void A_cancel_stops_between_files_and_leaves_the_rest()
    {
        using var temp = new TempFolder();
        var first = temp.File("1.txt");
        var second = temp.File("2.txt");
        File.WriteAllText(first, "one");
        File.WriteAllText(second, "two");
        using var cancel = new CancellationTokenSource();
        // Cancelled as the first file starts, so it is finished and the second is never touched.
        var progress = new SyncProgress<ShredProgress>(p => { if (p.CurrentPath is not null) cancel.Cancel(); });

        var result = FileShredder.Shred(new[] { first, second }, new ShredOptions(), ShredGuard.Default, progress, cancel.Token);

        Assert.True(result.Stopped);
        // The cancel fires at the first file's start report, yet that file is finished and
        // counted. The token is checked between files, not partway through one.
        Assert.Equal(1, result.FilesShredded);
        Assert.False(File.Exists(first));
        Assert.Equal("two", File.ReadAllText(second));
    }

    /// <summary>
    /// libc's link adds newName as a second directory entry for the data of existing. It returns 0
    /// on success and -1 on error, with errno kept for SetLastError.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string newName);

    /// <summary>Reports at once on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
