/*
 * Picks the directory the pilot is installed into. It tries a previously recorded installation
 * that still holds files, then a Game folder beside the launcher, then one under the local
 * application data folder. The usability test is passed in as a delegate, so ChooseDefault can use
 * CanUse or any other check. IsInside keeps launchers that run from the temporary directory on the
 * machine-local path.
 */
using System.IO;

namespace ProjectPioneer.Launcher;

/// <summary>
/// The launcher-owned home for the installed pilot.
/// </summary>
public static class GameFolder
{
    public const string FolderName = "Game";

    /// <summary>
    /// Prefer the location already recorded for the installation, then keep a newly installed
    /// pilot beside its launcher when that portable location is usable. Launchers running from
    /// the temporary directory only get the machine-local application directory.
    /// </summary>
    public static string ChooseDefault(string? previousInstallDirectory, string? launcherDirectory, string tempDirectory,
        string localAppData, Func<string, bool> canUse)
    {
        // A recorded path counts only if it is rooted and holds at least one file at any depth, so
        // an empty leftover folder falls through to the defaults.
        if (!string.IsNullOrWhiteSpace(previousInstallDirectory) &&
            Path.IsPathRooted(previousInstallDirectory) && ContainsFiles(previousInstallDirectory))
        {
            return Path.GetFullPath(previousInstallDirectory);
        }

        // Fallback used by every later branch, for example localAppData\Project Pioneer\Game.
        var machineLocal = Path.Combine(localAppData, "Project Pioneer", FolderName);
        if (string.IsNullOrWhiteSpace(launcherDirectory) || !Path.IsPathRooted(launcherDirectory))
        {
            return machineLocal;
        }

        var launcher = Path.GetFullPath(launcherDirectory);
        if (IsInside(launcher, tempDirectory))
        {
            return machineLocal;
        }

        var beside = Path.Combine(launcher, FolderName);
        return canUse(beside) ? beside : machineLocal;
    }

    /// <summary>
    /// Tests writability by creating the directory and then writing and deleting a uniquely named
    /// empty file. The directory stays in place even when the write fails. The listed I/O,
    /// permission and path errors yield false, and any other exception propagates.
    /// </summary>
    public static bool CanUse(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    public static bool ContainsFiles(string directory)
    {
        try
        {
            // Any stops at the first file found, and a folder that cannot be enumerated reads as
            // empty.
            return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*",
                SearchOption.AllDirectories).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static bool IsInside(string path, string parent)
    {
        if (string.IsNullOrWhiteSpace(parent) || !Path.IsPathRooted(parent))
        {
            return false;
        }

        // Both sides end in exactly one separator so that a sibling is not mistaken for a child.
        // With parent C:\Temp, the path C:\TempData\x becomes C:\TempData\x\ and fails the prefix
        // C:\Temp\, while C:\Temp itself matches.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)) + Path.DirectorySeparatorChar;
        var candidate = Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar;
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
