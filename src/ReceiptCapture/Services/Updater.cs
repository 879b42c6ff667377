/*
 * Checks a signed update manifest and tracks whether a newer build is on offer, sharing one
 * HttpClient and one UpdateSettings instance across all calls. CheckInBackgroundAsync gates on
 * configuration, AutoCheck and the daily interval, then defers to CheckAsync. CheckAsync asks
 * UpdateChecker for the manifest, records LastCheck only when the server answered, stores
 * Available and raises StateChanged. DownloadAsync and LaunchInstaller act on a manifest the
 * caller passes in. Skip records a version so that IsUpdateWaiting hides it while Available stays
 * set.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ReceiptCapture.Core.Updates;

namespace ReceiptCapture.Services;

/// <summary>
/// Keeps the app up to date. Asks the update server for its signed manifest,
/// downloads the newer installer when asked to, runs it silently and lets it
/// replace this copy. Skip a version and it isn't offered again for that version.
/// </summary>
public static class Updater
{
    /// <summary>
    /// With Timeout set to infinite, every request depends on the token it is given: checks get
    /// CheckTimeout, downloads only the caller's token.
    /// </summary>
    static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Bounds the whole manifest check, not each individual request inside it.
    /// </summary>
    static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(20);
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>One shared client for checks and downloads, identified by product name and version.</summary>
    static HttpClient CreateClient() => new()
    {
        // Every request carries its own timeout — a slow server must not make us hang.
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("AegisDocs", AppInfo.Version) } },
    };

    /// <summary>
    /// Loaded once when Updater is first used. LastCheck and SkippedVersion changes mutate this
    /// instance, and SaveSettings writes the whole of it back.
    /// </summary>
    public static UpdateSettings Settings { get; } = UpdateSettings.Load(AppPaths.UpdateSettingsFile);

    /// <summary>Whether this build can check for updates at all — a built-from-source copy with no update server just shows a plain disabled button instead.</summary>
    public static bool IsConfigured =>
        !string.IsNullOrWhiteSpace(UpdateConfig.ManifestUrl) &&
        !string.IsNullOrWhiteSpace(UpdateConfig.PublicKey);

    /// <summary>A newer build the server offered at the last check, or null.</summary>
    public static UpdateManifest? Available { get; private set; }

    /// <summary>Whether a newer build is waiting that the staff member hasn't skipped.</summary>
    public static bool IsUpdateWaiting =>
        Available is not null && Available.Version != Settings.SkippedVersion;

    /// <summary>Somewhere the window needs to know something changed — a build turned up or was skipped.</summary>
    public static event Action? StateChanged;

    /// <summary>
    /// The launch-time check. Skips silently when configured off or one ran
    /// within the last day (derived from <see cref="UpdateSettings.LastCheck"/>,
    /// so no background timer needs cancelling at close). <b>Never prompts —</b>
    /// the staff member is in the middle of getting into the app.
    /// </summary>
    public static async Task CheckInBackgroundAsync()
    {
        // Each early return leaves Available unchanged and raises no StateChanged, so a skipped
        // launch check keeps whatever the previous check found.
        if (!IsConfigured || !Settings.AutoCheck ||
            !Settings.IsCheckDue(DateTimeOffset.Now, CheckInterval)) return;

        await CheckAsync();
    }

    /// <summary>
    /// Asks the server what's current. Always network — the staff member
    /// pressed the button, so we don't derive from a cached check the way the
    /// launch-time one does.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        // Returns a Failed result instead of throwing, so callers treat it like any other failed
        // check, and LastCheck is left untouched.
        if (!IsConfigured)
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null,
                "Automatic updates aren't set up in this build.");

        UpdateCheckResult result;
        try
        {
            // No other token reaches UpdateChecker, so any OperationCanceledException here is
            // reported as a timeout; other exceptions propagate to the caller.
            using var timeout = new CancellationTokenSource(CheckTimeout);
            result = await UpdateChecker.CheckAsync(
                Http,
                UpdateConfig.ManifestUrl,
                UpdateConfig.PublicKey,
                AppInfo.Version,
                timeout.Token);
        }
        catch (OperationCanceledException)
        {
            result = new UpdateCheckResult(UpdateCheckStatus.Failed, null,
                "The update server took too long to answer.");
        }

        // Failed covers the timeout above as well as failures UpdateChecker reports itself.
        if (result.Status != UpdateCheckStatus.Failed)
        {
            // Only a check that actually reached the server counts — otherwise a
            // dead connection would lock us out of retrying for a whole day.
            Settings.LastCheck = DateTimeOffset.Now;
            SaveSettings();
        }

        // Every result other than Available, including Failed, clears Available, so a failed check
        // withdraws a build offered earlier.
        Available = result.Status == UpdateCheckStatus.Available ? result.Manifest : null;
        // Raised after every completed check, even when nothing changed.
        StateChanged?.Invoke();
        return result;
    }

    /// <summary>Downloads the installer for the given build into the updates folder, reporting progress.</summary>
    public static Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken cancel)
        => UpdateChecker.DownloadAsync(Http, manifest, AppPaths.UpdatesDir, progress, cancel);

    /// <summary>Runs a downloaded installer. It closes this app, replaces it, and — via /UPDATED=1 — brings it back up for the staff member.</summary>
    public static void LaunchInstaller(string installerPath) =>
        // "/SILENT /UPDATED=1", not "/VERYSILENT /SUPPRESSMSGBOXES": an update shows a brief progress bar
        // (apps don't silently replace themselves), and /UPDATED=1 makes the installer relaunch the app
        // once it's finished.
        Process.Start(new ProcessStartInfo(installerPath, "/SILENT /SP- /CLOSEAPPLICATIONS /NORESTART /UPDATED=1")
        { UseShellExecute = true });

    /// <summary>"Not now" — we don't prompt about this version again. A newer one still gets through.</summary>
    public static void Skip(UpdateManifest manifest)
    {
        // IsUpdateWaiting compares versions for exact equality only, so any later version differs
        // from this one and is offered again.
        Settings.SkippedVersion = manifest.Version;
        SaveSettings();
        StateChanged?.Invoke();
    }

    /// <summary>Saves the update settings to disk.</summary>
    public static void SaveSettings() => Settings.Save(AppPaths.UpdateSettingsFile);
}
