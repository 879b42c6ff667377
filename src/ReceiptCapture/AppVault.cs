/*
 * The one vault the program seals its data with, keyed by DPAPI for the current Windows user, and
 * the way a sealed file is opened for another program: decrypted into the temp folder under its
 * own extension, so the shell knows what opens it.
 */
using System.IO;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture;

/// <summary>The program's vault.</summary>
public static class AppVault
{
    /// <summary>Building it reads no key, so it never throws; the key is read when first needed.</summary>
    public static Vault Instance { get; } = new(new DpapiKeyProvider(AppPaths.KeyFile));

    /// <summary>
    /// Decrypts a sealed file into <see cref="AppPaths.TempDir"/> and returns the copy's path; a
    /// sealed "photo.jpg" copy comes out as a ".jpg".
    /// </summary>
    public static string OpenToTemp(string sealedPath)
    {
        var inner = Vault.IsSealedPath(sealedPath) ? Path.GetFileNameWithoutExtension(sealedPath) : sealedPath;
        return Instance.DecryptToTempFile(sealedPath, AppPaths.TempDir, Path.GetExtension(inner));
    }
}
