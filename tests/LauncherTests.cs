using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ProjectPioneer.Launcher.Tests;

public sealed class LauncherTests : IDisposable
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    private const string PilotFeed = "http://feed.test/pilot";
    private const string LauncherFeed = "http://feed.test/launcher";
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly string _feed;
    private readonly HttpClient _http;

    public LauncherTests() => _http = new HttpClient(new FolderHandler(_feed = Path.Combine(_root, "feed")));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void GameFolderPrefersARecordedFolderWithFilesThenBesideTheLauncherButNotInTemp()
    {
        var recorded = Directory.CreateDirectory(Path.Combine(_root, "recorded")).FullName;
        var (local, temp, launcher) = (Path.Combine(_root, "local"), Path.Combine(_root, "temp"), Path.Combine(_root, "launcher"));
        File.WriteAllText(Path.Combine(recorded, "pilot.exe"), "pilot");
        Assert.Equal(recorded, GameFolder.ChooseDefault(recorded, launcher, temp, local, GameFolder.CanUse));
        Assert.Equal(Path.Combine(local, "Project Pioneer", "Game"),
            GameFolder.ChooseDefault(null, Path.Combine(temp, "run"), temp, local, GameFolder.CanUse));
    }

    [Fact]
    public void InstalledReleaseProofIsSavedLoadedAndMatchesOnlyItsChannelAndFolder()
    {
        var path = Path.Combine(_root, "proof", "installed-release.json");
        new InstalledRelease("stable", "1.0.0", _root, DateTimeOffset.UnixEpoch).Save(path);
        var proof = InstalledRelease.Load(path)!;
        Assert.Equal("1.0.0", proof.Version);
        Assert.True(proof.Matches("stable", _root));
        Assert.False(proof.Matches("beta", _root));
    }

    [Fact]
    public async Task LauncherUpdateIsOfferedAndItsSetupDownloaded()
    {
        var feed = PublishLauncher();
        var release = await feed.FetchAsync(LauncherFeed, LauncherReleaseFeed.WindowsPlatform, default);
        Assert.True(LauncherReleaseFeed.IsNewer(release, new Version(1, 9)));
        Assert.False(LauncherReleaseFeed.IsNewer(release, new Version(2, 0, 0, 0)));
        var setup = await feed.DownloadSetupAsync(LauncherFeed, release, Path.Combine(_root, "setup"), _ => { }, default);
        Assert.Equal("setup 2.0.0", File.ReadAllText(setup));
    }

    [Fact]
    public async Task LauncherFeedRefusesAnotherPlatformAChangedSetupAndAForgedNotice()
    {
        var feed = PublishLauncher();
        var notice = Path.Combine(_feed, "launcher", "windows-x64.json");
        File.Copy(notice, Path.Combine(_feed, "launcher", "macos-arm64.json"));
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.FetchAsync(LauncherFeed, LauncherReleaseFeed.MacPlatform, default));

        var release = await feed.FetchAsync(LauncherFeed, LauncherReleaseFeed.WindowsPlatform, default);
        File.WriteAllText(Path.Combine(_feed, "launcher", "Setup.exe"), "SETUP 2.0.0");
        var directory = Path.Combine(_root, "setup");
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.DownloadSetupAsync(LauncherFeed, release, directory, _ => { }, default));
        Assert.Empty(Directory.GetFiles(directory));

        Sign(notice, JsonDocument.Parse(File.ReadAllBytes(notice)).RootElement.GetProperty("manifest").GetBytesFromBase64(),
            forged: true);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => feed.FetchAsync(LauncherFeed, LauncherReleaseFeed.WindowsPlatform, default));
        Assert.Contains("signature", error.Message);
    }

    [Fact]
    public async Task PilotIsInstalledThenUpdatedFileByFile()
    {
        var game = Directory.CreateDirectory(Path.Combine(_root, "game", "data")).Parent!.FullName;
        File.WriteAllText(Path.Combine(game, "pilot.exe"), "pilot 1");
        File.WriteAllText(Path.Combine(game, "data", "level.bin"), "level 1");
        Publish("pilot", Path.Combine(_feed, "pilot"), "stable", "1.0.0", game);
        var install = Path.Combine(_root, "install");
        var updater = PatchUpdater.CreateEmbedded(_http);
        var progress = new Recorder();

        var first = await updater.UpdateAsync(PilotFeed, "stable", install, progress, default);
        Assert.Equal((2, 14L), (first.FilesDownloaded, first.BytesDownloaded));
        Assert.Contains(progress, report => report is { Stage: "Downloading", Detail: "data/level.bin" });
        Assert.Equal(100, progress[^1].Percent);
        Assert.Equal(0, (await updater.UpdateAsync(PilotFeed, "stable", install, null, default)).FilesDownloaded);

        File.WriteAllText(Path.Combine(game, "data", "level.bin"), "level 2");
        Publish("pilot", Path.Combine(_feed, "pilot"), "stable", "1.1.0", game);
        var second = await updater.UpdateAsync(PilotFeed, "stable", install, null, default);
        Assert.Equal(("1.1.0", 1), (second.Manifest.Version, second.FilesDownloaded));
        Assert.Equal("level 2", File.ReadAllText(Path.Combine(install, "data", "level.bin")));
        Assert.Equal(["level.bin"], Directory.GetFiles(Path.Combine(install, "data")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PilotManifestLeavingTheFolderOrForAnotherChannelIsRefused()
    {
        var feed = Directory.CreateDirectory(Path.Combine(_feed, "pilot")).FullName;
        foreach (var (name, path) in new[] { ("stable.json", "../evil.exe"), ("beta.json", "evil.exe") })
        {
            Sign(Path.Combine(feed, name), Encoding.UTF8.GetBytes(
                $$"""{"schemaVersion":1,"channel":"stable","version":"1.0.0","files":[{"path":"{{path}}","size":4,"sha256":"{{new string('0', 64)}}"}]}"""));
        }
        var updater = PatchUpdater.CreateEmbedded(_http);
        var install = Path.Combine(_root, "install", "game");
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.UpdateAsync(PilotFeed, "stable", install, null, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.UpdateAsync(PilotFeed, "beta", install, null, default));
        Assert.False(Directory.Exists(Path.Combine(_root, "install")));
    }

    private LauncherReleaseFeed PublishLauncher()
    {
        File.WriteAllText(Path.Combine(_root, "Setup.exe"), "setup 2.0.0");
        Publish("launcher", Path.Combine(_feed, "launcher"), "2.0.0", Path.Combine(_root, "Setup.exe"));
        return LauncherReleaseFeed.CreateEmbedded(_http);
    }

    private static void Publish(params string[] arguments)
    {
        using var process = Process.Start("bash", [Path.Combine(Stubs, "publish.sh"), .. arguments]);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static void Sign(string path, byte[] manifest, bool forged = false)
    {
        using var key = RSA.Create();
        if (!forged)
        {
            key.ImportFromPem(File.ReadAllText(Path.Combine(Stubs, "feed-signing-private.pem")));
        }
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            manifest,
            signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
        }));
    }

    private sealed class Recorder : List<PatchProgress>, IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) => Add(value);
    }

    private sealed class FolderHandler(string root) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = Path.Combine(root, Uri.UnescapeDataString(request.RequestUri!.AbsolutePath.TrimStart('/')));
            return Task.FromResult(File.Exists(path)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(path)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
