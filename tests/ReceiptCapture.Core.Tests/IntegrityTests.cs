/*
 * Builds a small folder, records a manifest of its files, changes the folder, and checks that
 * verification reports each kind of difference. The manifest is saved and reloaded before
 * checking, so the round trip through the file is tested as well. A hand-edited manifest file must
 * still fail its fingerprint after the program appends to it.
 */
using ReceiptCapture.Core.Integrity;

namespace ReceiptCapture.Core.Tests;

public class IntegrityTests
{
    [Fact]
    public void A_manifest_then_a_check_names_the_changed_missing_and_added_files_and_a_hand_edit_stays_caught()
    {
        using var temp = new TempFolder();
        var folder = Directory.CreateDirectory(temp.File("matter")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "same.txt"), "same");
        // A case-sensitive folder holds a second name that differs only in case.
        File.WriteAllText(Path.Combine(folder, "Same.txt"), "other");
        File.WriteAllText(Path.Combine(folder, "sub", "edit.txt"), "before");
        File.WriteAllText(Path.Combine(folder, "gone.txt"), "gone");
        // A link to a folder elsewhere is not followed, so its files are not part of the matter.
        var elsewhere = Directory.CreateDirectory(temp.File("elsewhere")).FullName;
        File.WriteAllText(Path.Combine(elsewhere, "other.txt"), "other");
        Directory.CreateSymbolicLink(Path.Combine(folder, "link"), elsewhere);

        var manifest = IntegrityChecker.Create(folder, "tests", "me", DateTimeOffset.Now);
        var saved = temp.File("manifest.json");
        manifest.Save(saved);

        // "before" and "after!" both have six characters, so the change is found even though the
        // size stays the same.
        File.WriteAllText(Path.Combine(folder, "sub", "edit.txt"), "after!");
        File.Delete(Path.Combine(folder, "gone.txt"));
        File.WriteAllText(Path.Combine(folder, "new.txt"), "new");
        var result = IntegrityChecker.Verify(IntegrityManifest.Load(saved), folder);

        // The four files are same.txt, Same.txt, sub/edit.txt and gone.txt. The file reached only
        // through the link is not counted.
        Assert.Equal(4, manifest.FileCount);
        Assert.False(result.AllGood);
        Assert.Equal(VerifyStatus.Matches, result.Items.Single(i => i.Path == "same.txt").Status);
        Assert.Equal(VerifyStatus.Matches, result.Items.Single(i => i.Path == "Same.txt").Status);
        // Paths in the results are relative to the folder and use '/' between folder names.
        Assert.Equal(VerifyStatus.Changed, result.Items.Single(i => i.Path == "sub/edit.txt").Status);
        Assert.Equal(VerifyStatus.Missing, result.Items.Single(i => i.Path == "gone.txt").Status);
        Assert.Equal(VerifyStatus.Added, result.Items.Single(i => i.Path == "new.txt").Status);

        // A list edited by hand stays caught after a check is recorded in its custody log.
        File.WriteAllText(saved, File.ReadAllText(saved).Replace("same.txt", "swapped.txt"));
        var reloaded = IntegrityManifest.Load(saved);
        // Saving after adding an event must not make the edited list look intact again.
        reloaded.AddEvent(DateTimeOffset.Now, "me", "Checked", "after the edit");
        reloaded.Save(saved);
        Assert.False(IntegrityManifest.Load(saved).FingerprintIsIntact);
    }
}
