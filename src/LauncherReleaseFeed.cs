/*
 * Fetches the launcher's per-platform release document from a feed, checks it with Validate, and
 * downloads the setup file it names. FetchAsync reads <platform>.json through
 * PatchUpdater.ReadSignedAsync, passing the RSA key and the document size cap. It then
 * deserializes the document case-insensitively and validates it. DownloadSetupAsync passes that
 * release's setup name, size and hash to PatchUpdater.DownloadToFileAsync. IsNewer compares the
 * release version with the running one.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProjectPioneer.Launcher;

/// <summary>
/// The launcher's own signed release document names the newest setup installer and its hash.
/// </summary>
public sealed class LauncherReleaseFeed
{
    public const string WindowsPlatform = "windows-x64";
    public const string MacPlatform = "macos-arm64";
    /// <summary>
    /// Caps the release document read at 64 KiB, while MaxSetupBytes caps the declared setup size
    /// at 1 GiB.
    /// </summary>
    private const int MaxEnvelopeBytes = 64 * 1024;
    private const long MaxSetupBytes = 1024L * 1024 * 1024;
    private readonly RSA _verifier;
    private readonly HttpClient _http;

    public LauncherReleaseFeed(RSA verifier, HttpClient http)
    {
        _verifier = verifier;
        _http = http;
    }

    public static LauncherReleaseFeed CreateEmbedded(HttpClient http) => new(PatchUpdater.LoadEmbeddedKey(
        "ProjectPioneer.Launcher.launcher-feed-signing-public.pem", "launcher feed"), http);

    public async Task<LauncherRelease> FetchAsync(string launcherFeedUrl, string platform, CancellationToken cancellationToken)
    {
        var baseUri = PatchUpdater.CreateFeedUri(launcherFeedUrl);
        // The platform string becomes the document name, for example windows-x64.json resolved
        // against the feed base.
        var manifestBytes = await PatchUpdater.ReadSignedAsync(_http, _verifier, new Uri(baseUri, platform + ".json"),
            MaxEnvelopeBytes, "launcher release", cancellationToken);
        var release = JsonSerializer.Deserialize<LauncherRelease>(manifestBytes, JsonOptions)
            ?? throw new InvalidDataException("The launcher release is empty.");
        Validate(release, platform);
        return release;
    }

    public async Task<string> DownloadSetupAsync(string launcherFeedUrl, LauncherRelease release, string directory,
        Action<long> reportBytes, CancellationToken cancellationToken)
    {
        var baseUri = PatchUpdater.CreateFeedUri(launcherFeedUrl);
        Directory.CreateDirectory(directory);
        // Name goes straight into a file path and a URL, so the release should be one that
        // FetchAsync returned. Validate has already ruled out separators, colons and a leading dot
        // in that name.
        var destination = Path.Combine(directory, release.Setup.Name);
        await PatchUpdater.DownloadToFileAsync(_http, new Uri(baseUri, release.Setup.Name), destination, release.Setup.Size,
            release.Setup.Sha256, release.Setup.Name, reportBytes, cancellationToken);
        return destination;
    }

    /// <summary>
    /// An unparsable release version makes this false.
    /// </summary>
    public static bool IsNewer(LauncherRelease release, Version current) =>
        Version.TryParse(release.Version, out var candidate) && Normalize(candidate) > Normalize(current);

    private static Version Normalize(Version version) => new(version.Major, Math.Max(version.Minor, 0),
        Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private static readonly string[] SetupExtensions = [".exe", ".dmg", ".zip"];
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    internal static void Validate(LauncherRelease release, string platform)
    {
        // The schema must be exactly 1 and the platform must match ordinally, so a document
        // published for macos-arm64 is rejected when windows-x64 was requested.
        if (release.SchemaVersion != 1 || !string.Equals(release.Platform, platform, StringComparison.Ordinal) ||
            !Version.TryParse(release.Version, out _) || release.Setup is null)
        {
            throw new InvalidDataException("The launcher release is missing required data or belongs to another platform.");
        }
        var setup = release.Setup;
        // Accepts only a bare file name of up to 128 characters that ends in one of the three
        // extensions. Setup.exe passes, while ../Setup.exe, .exe and Setup.msi fail.
        if (string.IsNullOrWhiteSpace(setup.Name) || setup.Name.Length > 128 ||
            setup.Name.Any(c => c is '/' or '\\' or ':' || char.IsControl(c)) ||
            setup.Name.StartsWith('.') || !SetupExtensions.Any(extension =>
                setup.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The launcher release names an invalid installer file.");
        }
        // The size must be from 1 byte to 1 GiB, and the hash must be exactly 64 hexadecimal
        // characters, the hex length of a SHA-256 digest.
        if (setup.Size <= 0 || setup.Size > MaxSetupBytes || setup.Sha256 is not { Length: 64 } ||
            !setup.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The launcher release has an invalid installer size or hash.");
        }
        // Both fields are optional: null passes, and only overlong values are rejected.
        if (release.PublishedAt is { Length: > 64 } || release.Notes is { Length: > 2000 })
        {
            throw new InvalidDataException("The launcher release notes are too long.");
        }
    }
}
