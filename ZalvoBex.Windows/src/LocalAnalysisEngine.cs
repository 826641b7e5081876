/*
 * Starts an external capture engine with a status-file path and turns that file into CaptureHealth
 * snapshots. Parse reads top-level stamps and flags plus a nested scene object, judging each
 * timestamp fresh against the current time; ReadCaptureHealth falls back to an all-false snapshot
 * whenever the file is missing or unreadable. Start, Stop and ProcessId let the caller avoid
 * launching a second engine.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using static ZalvoBex.Windows.JsonFields;

namespace LiveCoachAnchorClient.Services;

/// <summary>
/// What the capture engine last wrote to its status file; each "Fresh" means stamped within 10 s.
/// </summary>
public sealed record CaptureHealth(
    bool StatusFresh, bool AudioFresh, bool VisualHeartbeatFresh, bool ImageFresh, string SelectedWindowTitle,
    double VisualBrightness, double VisualMotion, bool VisualFrozen, bool VisualContentHealthy, bool CaptureSucceeded,
    bool SceneFresh, string SceneLabel, double SceneConfidence, int SceneSampleCount, bool SceneLinkMic, bool ScenePk)
{
    public bool SelectedWindow => !string.IsNullOrWhiteSpace(SelectedWindowTitle);

    public static CaptureHealth Parse(string json, long nowMs)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing scene becomes a default element, which Field treats as a non-object, so every
        // scene value reads as false, empty or 0.
        var scene = Field(root, "scene") ?? default;
        return new CaptureHealth(
            Fresh(root, "written_at_ms", nowMs), Fresh(root, "audio_at_ms", nowMs), Fresh(root, "visual_at_ms", nowMs),
            Fresh(root, "image_at_ms", nowMs), Text(root, "selected_window_title"), Number(root, "visual_brightness"),
            Number(root, "visual_motion"), Flag(root, "visual_frozen"), Flag(root, "visual_content_healthy"),
            Flag(root, "capture_succeeded"), Fresh(scene, "at_ms", nowMs), Text(scene, "label"), Number(scene, "confidence"),
            (int)Number(scene, "sample_count"), Flag(scene, "link_mic"), Flag(scene, "pk"));
    }

    private static bool Fresh(JsonElement element, string name, long nowMs)
    {
        var stamp = Number(element, name);
        // Example: now 1,000,000 and stamp 995,000 give 5,000 ms, which is fresh; a missing stamp
        // reads 0 and is never fresh.
        return stamp > 0 && nowMs - stamp <= 10_000;
    }
}

/// <summary>
/// Runs LIVECOACH_ANALYSIS_ENGINE_COMMAND with --status-file and reads that file back.
/// </summary>
public sealed class LocalAnalysisEngine(string statusFile)
{
    /// <summary>
    /// Parsing an empty object gives every flag false, every text empty and every number 0.
    /// </summary>
    private static readonly CaptureHealth Empty = CaptureHealth.Parse("{}", 0);
    private Process? process;

    public LocalAnalysisEngine() : this(Path.Combine(AnchorProfileStore.DataFolder, "capture-health.json"))
    {
    }

    /// <summary>
    /// 0 means no process, or one that has exited.
    /// </summary>
    public int ProcessId => process is { HasExited: false } ? process.Id : 0;

    public string Status { get; private set; } = "音画采集引擎未启动";

    public void Start()
    {
        var command = Environment.GetEnvironmentVariable("LIVECOACH_ANALYSIS_ENGINE_COMMAND");
        if (string.IsNullOrWhiteSpace(command))
        {
            Status = "未配置音画采集引擎（LIVECOACH_ANALYSIS_ENGINE_COMMAND）";
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(statusFile)!);
            // EnsureLocalAnalysisEngineAsync only calls this when ProcessId is 0.
            process = ExternalCommand.Start(command, "--status-file", statusFile);
            Status = "音画采集引擎运行中";
        }
        catch (Exception ex)
        {
            Status = $"音画采集引擎启动失败：{ex.Message}";
        }
    }

    public void Stop()
    {
        // Kills the engine and any children it spawned, only while it is still alive.
        if (ProcessId > 0) process!.Kill(entireProcessTree: true);
        process = null;
        Status = "音画采集引擎已停止";
    }

    public CaptureHealth ReadCaptureHealth()
    {
        try
        {
            // Stamps are compared with the current UTC time in Unix milliseconds.
            return File.Exists(statusFile) ? CaptureHealth.Parse(File.ReadAllText(statusFile), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) : Empty;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return Empty;
        }
    }
}
