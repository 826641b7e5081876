/*
 * Holds the audio assistant switches and the last applied AudioSettings, loaded from and saved to
 * one JSON file under the data folder or a given folder.
 */
using System.IO;
using System.Text.Json;
using AiVirtualMixer.Core;

namespace LiveCoachAnchorClient.Services;

/// <summary>
/// audio-tools.json in the data folder; a missing or unreadable file gives the defaults.
/// </summary>
public sealed class AudioToolsConfig
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public bool VoiceprintCalibrationPassed { get; set; }
    public bool SmartRackEnabled { get; set; }
    /// <summary>
    /// Fields absent from the file keep this default after deserialization.
    /// </summary>
    public AudioSettings AudioSettings { get; set; } = AudioSettings.Default;

    public static AudioToolsConfig Load(string? folder = null)
    {
        var path = PathIn(folder);
        try
        {
            // A file holding the JSON literal null also yields the defaults through ?? new().
            return File.Exists(path) ? JsonSerializer.Deserialize<AudioToolsConfig>(File.ReadAllText(path), Options) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new();
        }
    }

    public void Save(string? folder = null)
    {
        var path = PathIn(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }

    /// <summary>
    /// A null folder means the shared data folder.
    /// </summary>
    private static string PathIn(string? folder) => Path.Combine(folder ?? AnchorProfileStore.DataFolder, "audio-tools.json");
}
