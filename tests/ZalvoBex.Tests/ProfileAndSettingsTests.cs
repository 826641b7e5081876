/*
 * Round-trips the anchor profile and the audio tools config through a temporary folder, resolves
 * runtime config values and parses capture health against a fixed clock. Each test also feeds in
 * broken or blank input: unreadable files give defaults, blank form fields take configured values,
 * and old timestamps read as not fresh.
 */
using AiVirtualMixer.Core;
using LiveCoachAnchorClient.Services;

namespace ZalvoBex.Tests;

public sealed class ProfileAndSettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("zalvobex-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ProfileRoundTripsAndResets()
    {
        var store = new AnchorProfileStore(folder);
        Assert.Null(store.Load().SessionPlan);
        var context = new AnchorCoachContext(new SessionPlan("room1", "http://127.0.0.1:8787", "k", true),
            new AnchorBaseline("温柔走心", "新手期", "novice", "提升留人"), ["a.mp4"]);
        store.Save(context);
        var loaded = new AnchorProfileStore(folder).Load();
        Assert.Equal((context.SessionPlan, context.Baseline), (loaded.SessionPlan, loaded.Baseline));
        Assert.Equal(["a.mp4"], loaded.Videos!);

        // A corrupt profile.json is expected to load as an empty profile rather than throw, and
        // ResetAll on a folder that never existed must not throw.
        File.WriteAllText(Path.Combine(folder, "profile.json"), "{not json");
        Assert.Null(store.Load().Baseline);
        store.ResetAll();
        Assert.False(File.Exists(Path.Combine(folder, "profile.json")));
        new AnchorProfileStore(Path.Combine(folder, "never-created")).ResetAll();
    }

    [Fact]
    public void AudioToolsConfigKeepsSettingsAndFallsBack()
    {
        var config = new AudioToolsConfig
        {
            SmartRackEnabled = true,
            AudioSettings = AudioPresets.Create(AudioPresetKind.SingingNatural) with { PitchScale = PitchScale.Minor, InputDeviceId = "mic" }
        };
        config.Save(folder);
        var loaded = AudioToolsConfig.Load(folder);
        Assert.True(loaded.SmartRackEnabled);
        Assert.Equal(config.AudioSettings, loaded.AudioSettings);

        File.WriteAllText(Path.Combine(folder, "audio-tools.json"), "[]");
        Assert.Equal(AudioSettings.Default, AudioToolsConfig.Load(folder).AudioSettings);
    }

    [Fact]
    public void RuntimeConfigFillsOnlyBlankFields()
    {
        var config = new RuntimeConfig("http://127.0.0.1:9000", "secret", "demo", true);
        // Room already has text, so only its trimmed value survives; the blank RelayUrl and the
        // unset RelayKey are expected to be filled from the config.
        var form = new CoachForm { Room = "  room7 ", RelayUrl = " " };
        config.ApplyTo(form);
        Assert.Equal(("room7", "http://127.0.0.1:9000", "secret"), (form.Room, form.RelayUrl, form.RelayKey));
        Assert.Equal("demo", config.ResolveRoom("  "));
        Assert.Equal("http://x", config.ResolveRelayUrl(" http://x "));
    }

    [Fact]
    public void CaptureHealthFreshnessIsTenSeconds()
    {
        const long now = 100_000;
        // With now at 100000, written_at 95000 is 5 s old and fresh, audio_at 89999 is just over
        // 10 s old and stale, and visual_at 90000 is exactly 10 s old and still fresh, so the
        // limit is inclusive. No image timestamp is given, so ImageFresh is false.
        var health = CaptureHealth.Parse("""
            {"written_at_ms": 95000, "audio_at_ms": 89999, "visual_at_ms": 90000, "selected_window_title": "直播伴侣",
             "visual_brightness": 0.4, "visual_frozen": true, "capture_succeeded": true,
             "scene": {"label": "连麦", "confidence": 0.8, "sample_count": 3, "link_mic": true, "at_ms": 99000}}
            """, now);
        Assert.Equal((true, false, true, false), (health.StatusFresh, health.AudioFresh, health.VisualHeartbeatFresh, health.ImageFresh));
        Assert.True(health.SelectedWindow && health.VisualFrozen && health.CaptureSucceeded && health.SceneFresh && health.SceneLinkMic);
        Assert.Equal(("连麦", 0.8, 3, false), (health.SceneLabel, health.SceneConfidence, health.SceneSampleCount, health.ScenePk));

        var empty = CaptureHealth.Parse("{\"scene\": null}", now);
        Assert.False(empty.StatusFresh || empty.SceneFresh || empty.SelectedWindow);
    }
}
