/*
 * Page handlers for the audio tools. Every settings change goes through ApplyAudioSettings, which
 * pushes it into the mixer and then saves it to audio-tools.json, and most handlers end by sending
 * smartRackStatus or virtualMixerState so the page mirrors the new state. Voiceprint calibration
 * is a timed recording polled by a timer tick, and the song studio plays a backing track to the
 * monitor device through its own reader and output.
 */
using System.Text.Json;
using AiVirtualMixer.Core;
using AiVirtualMixer.Core.Platforms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZalvoBex.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Song studio state; the reader and output are both null until play and again after
    /// StopAiSong.
    /// </summary>
    private bool aiSongStudioOpen;
    private string aiSongFile = "";
    private MediaFoundationReader? aiSongReader;
    private WasapiOut? aiSongOutput;

    /// <summary>
    /// Bundles the saved switches, calibration progress and the mixer's state, including its device
    /// list.
    /// </summary>
    private async Task SendSmartRackStatusAsync() => await SendAsync("smartRackStatus", new
    {
        smartRackEnabled = audioToolsConfig.SmartRackEnabled,
        voiceprintCalibrationPassed = audioToolsConfig.VoiceprintCalibrationPassed,
        calibration = new { running = voiceprintCalibration.IsRunning, progress = voiceprintCalibration.Progress },
        mixer = await aiVirtualMixer.GetStateAsync()
    });

    private async Task ConfigureAudioAssistantsAsync(JsonElement payload)
    {
        audioToolsConfig.SmartRackEnabled = ReadJsonBool(payload, "smartRack");
        audioToolsConfig.Save();
        // The switch is saved before the mixer starts, so it is kept even if Start throws.
        if (audioToolsConfig.SmartRackEnabled) aiVirtualMixer.Start();
        else aiVirtualMixer.Stop();
        await SendSmartRackStatusAsync();
    }

    private async Task HandleAudioQuickActionAsync(JsonElement payload)
    {
        var action = ReadJsonText(payload, "action");
        var current = aiVirtualMixer.Settings;
        // mute and bypass flip the current flag; any other action must name a preset, or
        // ParsePreset throws.
        ApplyAudioSettings(action switch
        {
            "mute" => current with { Muted = !current.Muted },
            "bypass" => current with { Bypass = !current.Bypass },
            _ => WithPreset(current, ParsePreset(action))
        });
        await SendSmartRackStatusAsync();
    }

    private async Task SaveAudioSettingsAsync(JsonElement payload)
    {
        // A missing settings object throws instead of saving.
        ApplyAudioSettings(ReadSettings(payload) ?? throw new InvalidOperationException("缺少音频设置"));
        await SendAsync("toast", new { message = "音频设置已保存。" });
        await SendSmartRackStatusAsync();
    }

    private async Task StartVoiceprintCalibrationAsync(JsonElement payload)
    {
        // 8 is passed as the fallback length in seconds.
        voiceprintCalibration.Start(aiVirtualMixer.Settings.InputDeviceId, ReadJsonInt(payload, "seconds", 8));
        voiceprintCalibrationTimer.Start();
        await SendSmartRackStatusAsync();
    }

    /// <summary>
    /// The timer stops once recording ends; a Result exists only after a full recording, since
    /// Start clears it and Cancel leaves it null.
    /// </summary>
    private async Task OnVoiceprintCalibrationTickAsync()
    {
        if (!voiceprintCalibration.IsRunning)
        {
            voiceprintCalibrationTimer.Stop();
            if (voiceprintCalibration.Result is { } result)
            {
                // At least one second of input gives recommended settings.
                audioToolsConfig.VoiceprintCalibrationPassed = result.RecommendedSettings is not null;
                audioToolsConfig.Save();
                await SendAsync("toast", new { message = result.Summary });
            }
        }
        await SendSmartRackStatusAsync();
    }

    private async Task HandleVirtualMixerActionAsync(JsonElement payload)
    {
        var action = ReadJsonText(payload, "action");
        // Enum.TryParse also accepts numbers, so IsDefined rejects values such as "42" that name
        // no command; names match case-insensitively.
        if (!Enum.TryParse<EngineCommandKind>(action, true, out var command) || !Enum.IsDefined(command))
        {
            await SendAsync("error", new { message = $"未知的混音器操作：{action}" });
            return;
        }
        switch (command)
        {
            case EngineCommandKind.Start:
                aiVirtualMixer.Start();
                break;
            case EngineCommandKind.Stop:
                aiVirtualMixer.Stop();
                break;
            case EngineCommandKind.SetBypass:
                // SetBypass sets the flag from the payload rather than toggling it.
                ApplyAudioSettings(aiVirtualMixer.Settings with { Bypass = ReadJsonBool(payload, "bypass") });
                break;
            case EngineCommandKind.UpdateSettings:
                ApplyAudioSettings(ReadSettings(payload) ?? WithPreset(aiVirtualMixer.Settings, ParsePreset(ReadJsonText(payload, "preset"))));
                break;
            case EngineCommandKind.StartTrial:
                aiVirtualMixer.StartTrial(ReadJsonInt(payload, "seconds", 8));
                break;
            case EngineCommandKind.Shutdown:
                // The state below is still sent after shutdown.
                aiVirtualMixer.Dispose();
                break;
            // Ping and ListDevices are answered by the state below, which lists the devices.
        }
        await SendAsync("virtualMixerState", await aiVirtualMixer.GetStateAsync());
    }

    private void ApplyAudioSettings(AudioSettings settings)
    {
        // Mixer first, then the file, so a throwing Apply leaves the saved settings untouched.
        aiVirtualMixer.Apply(settings);
        audioToolsConfig.AudioSettings = settings;
        audioToolsConfig.Save();
    }

    /// <summary>
    /// Only an object-valued settings field is deserialized; anything else gives null.
    /// </summary>
    private static AudioSettings? ReadSettings(JsonElement payload) =>
        ReadJsonField(payload, "settings") is { ValueKind: JsonValueKind.Object } settings ? settings.Deserialize<AudioSettings>(PageJsonOptions) : null;

    private static AudioPresetKind ParsePreset(string name) =>
        Enum.TryParse<AudioPresetKind>(name, true, out var kind) && Enum.IsDefined(kind) ? kind : throw new InvalidOperationException($"未知的音频预设：{name}");

    /// <summary>
    /// A preset replaces the tone settings but keeps the three device ids and both gains.
    /// </summary>
    private static AudioSettings WithPreset(AudioSettings current, AudioPresetKind kind) => AudioPresets.Create(kind) with
    {
        InputDeviceId = current.InputDeviceId,
        VirtualOutputDeviceId = current.VirtualOutputDeviceId,
        MonitorOutputDeviceId = current.MonitorOutputDeviceId,
        InputGainDb = current.InputGainDb,
        OutputGainDb = current.OutputGainDb
    };

    /// <summary>
    /// Times are whole milliseconds, 0 before a file is opened.
    /// </summary>
    private Task SendAiSongStatusAsync() => SendAsync("aiSongStatus", new
    {
        open = aiSongStudioOpen,
        file = aiSongFile,
        playing = aiSongOutput?.PlaybackState == PlaybackState.Playing,
        positionMs = (long)(aiSongReader?.CurrentTime.TotalMilliseconds ?? 0),
        durationMs = (long)(aiSongReader?.TotalTime.TotalMilliseconds ?? 0)
    });

    private Task OpenAiSongStudioAsync(JsonElement payload)
    {
        // An unknown or out-of-range numeric scale falls back to Chromatic.
        var scale = Enum.TryParse<PitchScale>(ReadJsonText(payload, "scale"), true, out var parsed) && Enum.IsDefined(parsed) ? parsed : PitchScale.Chromatic;
        // The key is clamped to 0–11, e.g. 14 becomes 11 and -3 becomes 0.
        ApplyAudioSettings(WithPreset(aiVirtualMixer.Settings, AudioPresetKind.SingingNatural) with
        {
            PitchCorrectionEnabled = true,
            PitchKey = Math.Clamp(ReadJsonInt(payload, "key", 0), 0, 11),
            PitchScale = scale
        });
        aiSongStudioOpen = true;
        return SendAiSongStatusAsync();
    }

    private Task ChooseAiSongFileAsync(JsonElement payload)
    {
        var dialog = new OpenFileDialog { Title = "选择伴奏", Filter = "音频文件|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma|所有文件|*.*" };
        if (dialog.ShowDialog(this) == true)
        {
            // Picking a new file releases the old reader and output so the next play opens the new
            // file.
            StopAiSong();
            aiSongFile = dialog.FileName;
        }
        return SendAiSongStatusAsync();
    }

    private Task HandleAiSongCommandAsync(JsonElement payload)
    {
        switch (ReadJsonText(payload, "command"))
        {
            case "play":
                // Play after pause reuses the existing output; a new one is built only when none
                // exists.
                if (aiSongOutput is null)
                {
                    if (string.IsNullOrWhiteSpace(aiSongFile)) throw new InvalidOperationException("请先选择伴奏文件");
                    aiSongReader = new MediaFoundationReader(aiSongFile);
                    // The track goes only to the monitor device, with 100 ms latency.
                    aiSongOutput = new WasapiOut(WindowsAudioEndpoints.Open(aiVirtualMixer.Settings.MonitorOutputDeviceId, DataFlow.Render), AudioClientShareMode.Shared, true, 100);
                    aiSongOutput.Init(aiSongReader);
                }
                aiSongOutput.Play();
                break;
            case "pause":
                aiSongOutput?.Pause();
                break;
            case "stop":
                StopAiSong();
                break;
            case "close":
                StopAiSong();
                aiSongStudioOpen = false;
                break;
        }
        return SendAiSongStatusAsync();
    }

    private void StopAiSong()
    {
        // The output is disposed before the reader it reads from.
        aiSongOutput?.Dispose();
        aiSongReader?.Dispose();
        aiSongOutput = null;
        aiSongReader = null;
    }
}
