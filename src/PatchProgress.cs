namespace ProjectPioneer.Launcher;

/// <summary>
/// Progress of one update run; Percent runs from 0 to 100.
/// </summary>
public sealed record PatchProgress(string Stage, double Percent, string Detail);
/// <summary>
/// Counts cover only this update run, not the whole manifest.
/// </summary>
public sealed record UpdateResult(ReleaseManifest Manifest, int FilesDownloaded, long BytesDownloaded);
