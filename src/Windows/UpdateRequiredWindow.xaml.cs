/*
 * Blocks the app until a required update is installed. The update button re-checks, downloads and
 * verifies through AppUpdateService, then starts the installer and shuts the application down. A
 * null release means the service could not be reached, and the window then offers a retry instead.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Obsidian.Windows;

public partial class UpdateRequiredWindow : Window
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly AppUpdateService _service;
    private AppRelease? _release;

    public UpdateRequiredWindow(AppUpdateService service, AppRelease? release)
    {
        InitializeComponent();
        _service = service;
        _release = release;
        Render();
        Closed += (_, _) => _lifetime.Cancel();
    }

    private void Render()
    {
        VersionText.Text = _release is null
            ? $"Installed: {_service.InstalledVersion}. Connect to the internet to check for required updates."
            : $"Installed: {_service.InstalledVersion}  →  Required: {_release.Version}";
        NotesText.Text = _release?.ReleaseNotes ?? "The update service could not be reached. Retry to continue.";
        UpdateButton.Content = _release is null ? "Retry update check" : "Update now";
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        StatusText.Text = "";
        try
        {
            _release = await _service.CheckAsync(_lifetime.Token);
            // A null from the fresh check ends the dialog with a true result instead of showing
            // the offline text again.
            if (_release is null) { DialogResult = true; return; }
            Render();
            DownloadProgress.Visibility = Visibility.Visible;
            StatusText.Text = "Downloading and verifying the installer…";
            var installer = await _service.DownloadAsync(
                _release,
                new Progress<int>(value => DownloadProgress.Value = value),
                _lifetime.Token);
            // Closing the window during the download stops here, before the installer starts.
            _lifetime.Token.ThrowIfCancellationRequested();
            var processStart = new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                ArgumentList = { "/DIR=" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "/CLOSEAPPLICATIONS" }
            };
            if (Process.Start(processStart) is null) throw new IOException("The installer could not be started.");
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error) when (
            error is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException or
                OperationCanceledException or JsonException or Win32Exception)
        {
            StatusText.Text = "The update could not be completed. Check your connection, allow the installer prompt, and retry.";
            // Redraws for whatever _release now holds, which may be the freshly checked release.
            Render();
        }
        finally { UpdateButton.IsEnabled = true; }
    }
}
