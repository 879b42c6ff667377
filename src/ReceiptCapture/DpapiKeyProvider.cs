/*
 * Supplies the vault key. On first use it makes a random key, encrypts it with Windows DPAPI under
 * the current user's scope and stores it at the given path; later calls read and decrypt that
 * file. The fixed entropy bytes are used when protecting and when unprotecting, so changing them
 * makes existing key files unreadable.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture
{
    /// <summary>
    /// Holds the vault key in a file only this Windows account can decrypt (DPAPI CurrentUser).
    /// </summary>
    public sealed class DpapiKeyProvider : IKeyProvider
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AegisDocs.Vault.v1");

        private readonly string _path;

        public DpapiKeyProvider(string path) => _path = path;

        public byte[] GetKey()
        {
            // An existing file is never replaced here: a decrypt failure throws instead of falling
            // through to generate a new key, so an unreadable key is reported rather than
            // overwritten.
            if (File.Exists(_path))
            {
                try
                {
                    return ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException ex)
                {
                    // Different user account or a copied-over key file — the vault is not openable here.
                    throw new VaultException(
                        "The key that locks your saved data can't be opened by this Windows account.", ex);
                }
            }

            // 32 random bytes, a 256-bit key, created only when no key file exists yet.
            var key = RandomNumberGenerator.GetBytes(32);

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Write-then-move, never truncate-in-place: a crash mid-write would leave a key file
            // that decrypts to garbage and locks the user out of their own data for good.
            var tempPath = _path + ".tmp";
            File.WriteAllBytes(tempPath, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
            File.Move(tempPath, _path, overwrite: true);

            // The plain key goes back to the caller; only the DPAPI-protected bytes reach disk.
            return key;
        }
    }
}
