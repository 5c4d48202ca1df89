/*
 * Records which channel and version were verified in which install directory, and persists that
 * record as indented JSON under the local application data folder. Load and Save read and write
 * the record, and Matches lets callers confirm that a loaded record still refers to the channel
 * and directory in hand.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProjectPioneer.Launcher;

/// <summary>
/// Launcher-owned proof that a recorded directory holds a verified pilot of one channel.
/// </summary>
public sealed record InstalledRelease(
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("installDirectory")] string InstallDirectory,
    [property: JsonPropertyName("verifiedAt")] DateTimeOffset VerifiedAt)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Project Pioneer", "Launcher", "installed-release.json");

    public static InstalledRelease? Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var value = JsonSerializer.Deserialize<InstalledRelease>(File.ReadAllText(path));
            // A missing file, unreadable or malformed JSON, a null document, or an empty channel
            // or version all yield null, so callers treat each case as no installation.
            return value is { Channel.Length: > 0, Version.Length: > 0 } ? value : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a sibling .tmp file and then moving it over the target replaces the record in
        // one move instead of writing the target in place.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Whether this proof belongs to the given channel and location.</summary>
    public bool Matches(string channel, string installDirectory) =>
        string.Equals(Channel, channel, StringComparison.Ordinal) &&
        string.Equals(Path.GetFullPath(InstallDirectory), Path.GetFullPath(installDirectory), StringComparison.OrdinalIgnoreCase);
}
