/*
 * The update dialog. In a build without an update server it only says so. Otherwise it checks on
 * request, shows a newer build's version and notes, and offers to download and install it (with a
 * progress bar and Cancel), to skip that version, or to close; the automatic-check box is saved at
 * once. Installing asks the main window to close safely, starts the installer and shuts down.
 */
using System.Net.Http;
using System.IO;
using System.Windows;
using ReceiptCapture.Core.Updates;
using ReceiptCapture.Services;

namespace ReceiptCapture;

/// <summary>Checks for, downloads and installs updates.</summary>
public partial class UpdateDialog : Window
{
    private readonly bool _ready;
    private UpdateManifest? _offer;
    private CancellationTokenSource? _download;

    public UpdateDialog(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        SourceInitialized += (_, _) => AppTheme.ApplyTitleBar(this);

        AutoCheck.IsChecked = Updater.Settings.AutoCheck;
        _ready = true;

        if (!Updater.IsConfigured)
        {
            Message.Text = "Automatic updates aren't set up in this build.";
            CheckButton.Visibility = Visibility.Collapsed;
            AutoCheck.Visibility = Visibility.Collapsed;
            return;
        }

        if (Updater.IsUpdateWaiting) ShowOffer(Updater.Available!, $"Version {Updater.Available!.Version} is available.");
        else Message.Text = $"You have version {AppInfo.Version}.";
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        Message.Text = "Checking…";
        try
        {
            var result = await Updater.CheckAsync();
            if (result.Status == UpdateCheckStatus.Available && result.Manifest is { } manifest)
                ShowOffer(manifest, result.Message ?? "");
            else
            {
                OfferPanel.Visibility = InstallButton.Visibility = SkipButton.Visibility = Visibility.Collapsed;
                Message.Text = result.Message ?? "";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            Message.Text = "The check didn't finish: " + ex.Message;
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private void ShowOffer(UpdateManifest manifest, string message)
    {
        _offer = manifest;
        Message.Text = message;
        OfferTitle.Text = "Version " + manifest.Version;
        Notes.Text = manifest.Notes;
        OfferPanel.Visibility = InstallButton.Visibility = SkipButton.Visibility = Visibility.Visible;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_offer is null) return;
        _download = new CancellationTokenSource();
        InstallButton.IsEnabled = SkipButton.IsEnabled = CheckButton.IsEnabled = false;
        CancelButton.Visibility = Progress.Visibility = Visibility.Visible;
        Message.Text = "Downloading…";
        try
        {
            var installer = await Updater.DownloadAsync(_offer, new Progress<double>(p => Progress.Value = p), _download.Token);
            if (Owner is MainWindow main && !main.PrepareToClose())
            {
                Message.Text = "The update is downloaded; install it when the recording is finished.";
                return;
            }
            Updater.LaunchInstaller(installer);
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            Message.Text = "The download was cancelled.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            Message.Text = "The update couldn't be installed: " + ex.Message;
        }
        finally
        {
            _download?.Dispose();
            _download = null;
            InstallButton.IsEnabled = SkipButton.IsEnabled = CheckButton.IsEnabled = true;
            CancelButton.Visibility = Progress.Visibility = Visibility.Collapsed;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (_offer is not null) Updater.Skip(_offer);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _download?.Cancel();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _download?.Cancel();
        Close();
    }

    private void AutoCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        Updater.Settings.AutoCheck = AutoCheck.IsChecked == true;
        try { Updater.SaveSettings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message.Text = "The setting couldn't be saved: " + ex.Message;
        }
    }
}
