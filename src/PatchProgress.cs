namespace ProjectPioneer.Launcher;

/// <summary>
/// Percent's range (0–1 or 0–100) is not fixed by this record.
/// </summary>
public sealed record PatchProgress(string Stage, double Percent, string Detail);
/// <summary>
/// Counts cover only this update run, not the whole manifest.
/// </summary>
public sealed record UpdateResult(ReleaseManifest Manifest, int FilesDownloaded, long BytesDownloaded);
