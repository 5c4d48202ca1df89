using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace ProjectPioneer.Launcher;

public sealed record LauncherSettings(string FeedUrl, string LauncherFeedUrl, string Channel);

public partial class MainWindow : Window
{
    private static readonly HttpClient Http = new();
    private readonly LauncherSettings _settings;
    private readonly string _folder;

    public MainWindow()
    {
        InitializeComponent();
        _settings = JsonSerializer.Deserialize<LauncherSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher-settings.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var proof = InstalledRelease.Load(InstalledRelease.DefaultPath);
        _folder = GameFolder.ChooseDefault(proof?.InstallDirectory, AppContext.BaseDirectory, Path.GetTempPath(),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameFolder.CanUse);
        FolderText.Text = "Game folder: " + _folder;
        VersionText.Text = proof is not null && proof.Matches(_settings.Channel, _folder)
            ? "Installed: " + proof.Version : "Not installed";
        Loaded += async (_, _) => await UpdateLauncherAsync();
    }

    private async Task UpdateLauncherAsync()
    {
        try
        {
            var feed = LauncherReleaseFeed.CreateEmbedded(Http);
            var release = await feed.FetchAsync(_settings.LauncherFeedUrl, LauncherReleaseFeed.WindowsPlatform,
                CancellationToken.None);
            if (!LauncherReleaseFeed.IsNewer(release, typeof(MainWindow).Assembly.GetName().Version!) ||
                MessageBox.Show(this, $"Launcher {release.Version} ({release.PublishedAt}) is available.\n\n{release.Notes}\n\nInstall it now?",
                    Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            InstallButton.IsEnabled = false;
            var setup = await feed.DownloadSetupAsync(_settings.LauncherFeedUrl, release,
                Path.Combine(Path.GetTempPath(), "Project Pioneer Setup"),
                bytes => Progress.Value = bytes * 100.0 / release.Setup.Size, CancellationToken.None);
            Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });
            Close();
        }
        catch (Exception exception)
        {
            StatusText.Text = "Launcher update failed: " + exception.Message;
            InstallButton.IsEnabled = true;
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        try
        {
            var result = await PatchUpdater.CreateEmbedded(Http).UpdateAsync(_settings.FeedUrl, _settings.Channel, _folder,
                new Progress<PatchProgress>(progress =>
                {
                    Progress.Value = progress.Percent;
                    StatusText.Text = $"{progress.Stage} {progress.Detail}";
                }), CancellationToken.None);
            new InstalledRelease(_settings.Channel, result.Manifest.Version, _folder, DateTimeOffset.Now)
                .Save(InstalledRelease.DefaultPath);
            VersionText.Text = "Installed: " + result.Manifest.Version;
            StatusText.Text = $"Up to date: {result.FilesDownloaded} files, {result.BytesDownloaded:N0} bytes downloaded.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Update failed: " + exception.Message;
        }
        finally
        {
            InstallButton.IsEnabled = true;
        }
    }
}
