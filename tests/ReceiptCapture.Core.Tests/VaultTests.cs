/*
 * Tests Vault with in-memory FixedKey keys. Files are sealed and opened again at sizes around the
 * chunk boundary. A wrong key, a changed byte and a truncated file must all be refused. Text must
 * read back whether it was written plain or sealed.
 */
using System.Text;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture.Core.Tests;

public class VaultTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(1 << 20)]
    [InlineData((1 << 20) * 2 + 123)]
    public void A_file_sealed_and_opened_again_is_the_same_and_the_plain_file_stays(int size)
    {
        using var temp = new TempFolder();
        var plain = temp.File("audio.wav");
        // Empty, exactly one chunk, and over two chunks, so each way the last chunk ends is seen.
        var content = new byte[size];
        new Random(1).NextBytes(content);
        File.WriteAllBytes(plain, content);
        var vault = FixedKey.Vault();

        // Sealing writes a new .aegis file beside the plain one and leaves the plain file in
        // place.
        vault.EncryptFile(plain, plain + ".aegis");
        vault.Verify(plain + ".aegis");
        // Decrypts into the tmp folder with the given extension and returns the new file's path.
        var opened = vault.DecryptToTempFile(plain + ".aegis", temp.File("tmp"), ".wav");

        Assert.True(File.Exists(plain));
        Assert.EndsWith(".wav", opened);
        Assert.Equal(content, File.ReadAllBytes(opened));
        // The sealed extension is matched regardless of case.
        Assert.True(Vault.IsSealedPath(plain + ".AEGIS"));
        Assert.False(Vault.IsSealedPath(plain));
    }

    [Fact]
    public void A_changed_file_a_cut_file_and_a_wrong_key_are_refused()
    {
        using var temp = new TempFolder();
        var sealedPath = temp.File("note.json");
        Vault.WriteText(FixedKey.Vault(), sealedPath, "{\"a\":1}");
        var bytes = File.ReadAllBytes(sealedPath);

        // Key seed 8 instead of the default 7 must fail verification.
        Assert.Throws<VaultException>(() => FixedKey.Vault(8).Verify(sealedPath));

        var changed = (byte[])bytes.Clone();
        // Flips one bit 20 bytes from the end, inside the sealed data, so authentication fails.
        changed[^20] ^= 1;
        File.WriteAllBytes(sealedPath, changed);
        Assert.Throws<VaultException>(() => Vault.ReadText(FixedKey.Vault(), sealedPath, out _));

        // Dropping the last five bytes must also be refused, not read as a shorter file.
        File.WriteAllBytes(sealedPath, bytes[..^5]);
        Assert.Throws<VaultException>(() => FixedKey.Vault().Verify(sealedPath));
    }

    [Fact]
    public void Text_is_read_plain_or_sealed_at_the_same_path()
    {
        using var temp = new TempFolder();
        var path = temp.File("meeting.json");

        // A null vault writes plain text, which ReadText with a vault still reads while reporting
        // it wasn't protected.
        Vault.WriteText(null, path, "{\"title\":\"é\"}");
        Assert.Equal("{\"title\":\"é\"}", Vault.ReadText(FixedKey.Vault(), path, out var wasProtected));
        Assert.False(wasProtected);

        Vault.WriteText(FixedKey.Vault(), path, "{\"title\":\"é\"}");
        Assert.DoesNotContain("title", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal("{\"title\":\"é\"}", Vault.ReadText(FixedKey.Vault(), path, out wasProtected));
        Assert.True(wasProtected);
        // A sealed file can't be read without a vault.
        Assert.Throws<VaultException>(() => Vault.ReadText(null, path, out _));
    }
}
