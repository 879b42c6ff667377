/*
 * Holds the manifest address and public key that Updater reads for IsConfigured and passes to
 * UpdateChecker.
 */
namespace ReceiptCapture.Services;

public static class UpdateConfig
{
    /// <summary>Where the signed update manifest lives on the update server.</summary>
    public const string ManifestUrl = "";

    /// <summary>Public key the manifest must verify against. Never put the private key in this app.</summary>
    public const string PublicKey = "";
}
