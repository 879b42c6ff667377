/*
 * Fetches the update manifest and its detached signature, and trusts nothing in the manifest until
 * the signature verifies against the ECDSA P-256 public key built into the program. The signature
 * (at the manifest's address plus ".sig", base64) covers the manifest's exact bytes. A download
 * streams into the updates folder, reports how far it is, and is kept only when its SHA-256 and
 * size match the verified manifest.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ReceiptCapture.Core.Updates;

/// <summary>The signed update check and the checked download.</summary>
public static class UpdateChecker
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Available when the signed manifest names a version newer than <paramref name="currentVersion"/>,
    /// UpToDate when not; network, signature and format problems come back as Failed with a
    /// sentence. Cancellation is not caught.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(HttpClient http, string manifestUrl, string publicKey,
        string currentVersion, CancellationToken cancel)
    {
        byte[] manifestBytes, signature;
        try
        {
            manifestBytes = await http.GetByteArrayAsync(manifestUrl, cancel);
            var signatureText = await http.GetStringAsync(manifestUrl + ".sig", cancel);
            signature = Convert.FromBase64String(signatureText.Trim());
        }
        catch (HttpRequestException ex)
        {
            return Failed($"Couldn't reach the update server ({ex.Message}).");
        }
        catch (FormatException)
        {
            return Failed("The update server's signature couldn't be read.");
        }

        if (!Verifies(publicKey, manifestBytes, signature))
            return Failed("The update information isn't signed by the maker of this program, so it was ignored.");

        UpdateManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, Options); }
        catch (JsonException) { manifest = null; }
        if (manifest is null || ParseVersion(manifest.Version) is not { } offered
            || !Uri.TryCreate(new Uri(manifestUrl), manifest.InstallerUrl, out var installer))
            return Failed("The update information couldn't be read.");

        manifest.InstallerUrl = installer.ToString();
        var current = ParseVersion(currentVersion) ?? new Version(0, 0);
        return offered > current
            ? new UpdateCheckResult(UpdateCheckStatus.Available, manifest, $"Version {manifest.Version} is available.")
            : new UpdateCheckResult(UpdateCheckStatus.UpToDate, null, "This is the latest version.");
    }

    /// <summary>
    /// Downloads the installer into <paramref name="updatesDir"/> and returns its path. A hash or
    /// size that doesn't match the manifest, or a cancel, deletes the file before the exception
    /// goes on.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateManifest manifest, string updatesDir,
        IProgress<double>? progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(updatesDir);
        var name = Path.GetFileName(new Uri(manifest.InstallerUrl).AbsolutePath);
        if (string.IsNullOrWhiteSpace(name)) name = $"update-{manifest.Version}.exe";
        var path = Path.Combine(updatesDir, name);
        try
        {
            using var response = await http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            var expected = manifest.Size > 0 ? manifest.Size : response.Content.Headers.ContentLength ?? 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancel))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    hash.AppendData(buffer, 0, read);
                    total += read;
                    if (expected > 0) progress?.Report(Math.Min(1.0, (double)total / expected));
                }
            }
            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase) || (manifest.Size > 0 && total != manifest.Size))
                throw new InvalidDataException("The downloaded installer doesn't match the signed update information, so it was deleted.");
            progress?.Report(1.0);
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    private static bool Verifies(string publicKey, byte[] data, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            var key = publicKey.Trim();
            if (key.StartsWith("-----", StringComparison.Ordinal)) ecdsa.ImportFromPem(key);
            else ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (ecdsa.KeySize != 256) return false;
            var format = signature.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, format);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// "v1.4-beta" reads as 1.4.0.0, so "1.4" and "1.4.0.0" compare equal; null when there is no
    /// version in it.
    /// </summary>
    private static Version? ParseVersion(string? text)
    {
        var core = (text ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (!core.Contains('.')) core += ".0";
        return Version.TryParse(core, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }

    private static UpdateCheckResult Failed(string message) => new(UpdateCheckStatus.Failed, null, message);
}
