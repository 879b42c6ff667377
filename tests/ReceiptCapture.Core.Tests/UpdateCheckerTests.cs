/*
 * Runs UpdateChecker against a local HttpListener that serves an in-memory map of paths to bytes.
 * Each test publishes a manifest, its ECDSA P-256 signature and an installer, then checks or
 * downloads through one shared HttpClient. The constructor starts the listener and its serving
 * loop, and Dispose stops the listener, which ends that loop. The cases are a newer signed build,
 * an equal version, a foreign signature, a missing manifest, a hash mismatch on download, and
 * UpdateSettings persistence.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ReceiptCapture.Core.Updates;

namespace ReceiptCapture.Core.Tests;

public sealed class UpdateCheckerTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Maps a request path to a response body; Publish fills it and Serve reads it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new();
    private readonly string _base;

    public UpdateCheckerTests()
    {
        // A free port on this machine's loopback address only.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 asks the OS for a free port, and the probe is stopped at once so HttpListener can
        // bind that port.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // The serving task is discarded, not awaited, and runs until the listener stops.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose stops the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); } catch { return; }
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it, with the default status for a known path or 404
            // otherwise.
            context.Response.Close();
        }
    }

    private string Publish(string version, string sha256, ECDsa? signer = null)
    {
        // The installer is named by the relative URL setup.exe, which is resolved against the
        // manifest's address. size is the real installer length.
        var manifest = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"installerUrl\":\"setup.exe\",\"sha256\":\"{sha256}\",\"size\":{Installer.Length},\"notes\":\"Fixes\"}}");
        _files["/manifest.json"] = manifest;
        // The signature covers the exact manifest bytes served and is published as base64 text in
        // a .sig file beside it. Passing another signer yields a signature the checker has to
        // reject.
        _files["/manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String((signer ?? _key).SignData(manifest, HashAlgorithmName.SHA256)));
        _files["/setup.exe"] = Installer;
        return _base + "manifest.json";
    }

    /// <summary>
    /// The key is given here as PEM and as bare base64 SubjectPublicKeyInfo in the hash test, so
    /// the checker accepts both forms.
    /// </summary>
    private string PublicKey => _key.ExportSubjectPublicKeyInfoPem();

    [Fact]
    public async Task A_newer_signed_build_is_available_and_downloads_with_its_hash_checked()
    {
        using var temp = new TempFolder();
        // Convert.ToHexString gives uppercase hex, and the download still succeeds, so the hash
        // comparison ignores case.
        var url = Publish("2.1.0", Convert.ToHexString(SHA256.HashData(Installer)));

        var result = await UpdateChecker.CheckAsync(_http, url, PublicKey, "2.0.9", CancellationToken.None);
        var path = await UpdateChecker.DownloadAsync(_http, result.Manifest!, temp.File("updates"), null, CancellationToken.None);

        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal("Fixes", result.Manifest!.Notes);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        // The installer is saved in the given folder under the file name taken from its URL.
        Assert.Equal(temp.File("updates/setup.exe"), path);
    }

    [Fact]
    public async Task The_same_or_an_older_version_is_up_to_date()
    {
        var url = Publish("2.0", "00");

        var result = await UpdateChecker.CheckAsync(_http, url, PublicKey, "2.0.0.0", CancellationToken.None);

        Assert.Equal(UpdateCheckStatus.UpToDate, result.Status);
        // No manifest is returned unless an update is available.
        Assert.Null(result.Manifest);
    }

    [Fact]
    public async Task A_manifest_signed_with_another_key_or_not_served_fails()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var url = Publish("9.0.0", "00", other);

        var forged = await UpdateChecker.CheckAsync(_http, url, PublicKey, "1.0.0", CancellationToken.None);
        var missing = await UpdateChecker.CheckAsync(_http, _base + "nothing.json", PublicKey, "1.0.0", CancellationToken.None);

        Assert.Equal(UpdateCheckStatus.Failed, forged.Status);
        Assert.Contains("isn't signed", forged.Message);
        Assert.Equal(UpdateCheckStatus.Failed, missing.Status);
    }

    [Fact]
    public async Task A_download_whose_hash_does_not_match_fails_and_is_deleted()
    {
        using var temp = new TempFolder();
        // Sixty-four zeros form a well-formed SHA-256 hex string that doesn't match the installer.
        var url = Publish("3.0.0", new string('0', 64));
        var result = await UpdateChecker.CheckAsync(_http, url, Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()), "2.0.0", CancellationToken.None);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateChecker.DownloadAsync(_http, result.Manifest!, temp.File("updates"), null, CancellationToken.None));

        // The folder exists but is empty, so the file written during the failed download was
        // removed.
        Assert.Empty(Directory.GetFiles(temp.File("updates")));
    }

    [Fact]
    public void Settings_survive_a_damaged_file_and_a_check_is_due_after_the_interval()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("updates.json"), "{ not json");
        // Invalid JSON makes Load fall back to default settings rather than throw.
        var settings = UpdateSettings.Load(temp.File("updates.json"));
        var now = DateTimeOffset.Now;

        Assert.True(settings.AutoCheck);
        // With no last check recorded, a check is due at once.
        Assert.True(settings.IsCheckDue(now, TimeSpan.FromHours(24)));
        settings.LastCheck = now.AddHours(-2);
        settings.SkippedVersion = "2.0.0";
        settings.Save(temp.File("updates.json"));
        var loaded = UpdateSettings.Load(temp.File("updates.json"));
        // Two hours ago is within the 24-hour interval, so after a save and reload no check is due
        // yet.
        Assert.False(loaded.IsCheckDue(now, TimeSpan.FromHours(24)));
        Assert.Equal("2.0.0", loaded.SkippedVersion);
    }

    public void Dispose()
    {
        _listener.Stop();
        _http.Dispose();
        _key.Dispose();
    }
}
