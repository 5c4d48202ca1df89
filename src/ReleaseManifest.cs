namespace ProjectPioneer.Launcher;

/// <summary>
/// A signed document: the manifest bytes and their RSA PKCS#1 SHA-256 signature, each in base64.
/// </summary>
public sealed record SignedManifestEnvelope(string Manifest, string Signature);
/// <summary>
/// The pilot's signed release of one channel; file paths are relative and '/'-separated.
/// </summary>
public sealed record ReleaseManifest(int SchemaVersion, string Channel, string Version, IReadOnlyList<ReleaseFile> Files);
public sealed record ReleaseFile(string Path, long Size, string Sha256);
/// <summary>
/// The launcher's own release notice for one platform.
/// </summary>
public sealed record LauncherRelease(int SchemaVersion, string Platform, string Version, LauncherSetup Setup,
    string? PublishedAt, string? Notes);
public sealed record LauncherSetup(string Name, long Size, string Sha256);
