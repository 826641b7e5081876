/*
 * Persists the coach context (session plan, baseline and video list) as one indented camelCase
 * JSON file; Save creates the folder and overwrites, Load falls back to an empty context, and the
 * static LoadActiveCoachContext reads the default data folder but returns null when nothing usable
 * is there.
 */
using System.IO;
using System.Text.Json;

namespace LiveCoachAnchorClient.Services;

public sealed record SessionPlan(string Room, string RelayUrl, string RelayKey, bool VisionSemanticEnabled);

public sealed record AnchorBaseline(string Persona, string Stage, string StageCode, string Goals);

public sealed record AnchorCoachContext(SessionPlan? SessionPlan, AnchorBaseline? Baseline, IReadOnlyList<string>? Videos);

/// <summary>
/// One JSON file, profile.json, in the data folder; a missing or unreadable file reads as empty.
/// </summary>
public sealed class AnchorProfileStore(string folder)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public AnchorProfileStore() : this(DataFolder)
    {
    }

    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoBex");

    private string FilePath => Path.Combine(folder, "profile.json");

    /// <summary>
    /// Never returns null: a missing, malformed or null-literal file gives no plan, no baseline and
    /// an empty video list.
    /// </summary>
    public AnchorCoachContext Load() => TryRead() ?? new AnchorCoachContext(null, null, []);

    public void Save(AnchorCoachContext context)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(context, Options));
    }

    public void ResetAll()
    {
        // File.Delete throws when the folder itself is missing, as on a fresh install.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>
    /// Unlike Load, this hands back null so callers can tell that no profile exists.
    /// </summary>
    public static AnchorCoachContext? LoadActiveCoachContext() => new AnchorProfileStore().TryRead();

    private AnchorCoachContext? TryRead()
    {
        // Only JSON and IO failures become null; other exceptions, such as denied access, reach
        // the caller.
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<AnchorCoachContext>(File.ReadAllText(FilePath), Options) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }
}
