/*
 * Builds complete AudioSettings records for named presets. Each preset starts from the
 * AudioSettings property initializers and overrides only the fields it lists, so anything a preset
 * leaves out, such as the de-esser flag or the reverb shape, keeps the record's default. Every arm
 * constructs a new instance, so each call returns a fresh init-only record. AudioSettings.Default
 * is itself produced here from the ChatClear preset.
 */
namespace AiVirtualMixer.Core;

/// <summary>
/// Holds no state; every result comes from the switch in Create.
/// </summary>
public static class AudioPresets
{
    /// <summary>
    /// Maps a kind to a new settings record through a switch expression, and any enum value with no
    /// arm falls to the discard arm and gets plain defaults. ChatClear restates the initializer
    /// values, so its result and the fallback compare equal under record value equality. Original
    /// turns off high-pass, gate and compressor and sets presence and air to 0 dB, but keeps the
    /// limiter on. SingingNatural is the only preset that enables reverb. NoiseReductionOnly is the
    /// only one that enables noise reduction, and it runs with compression off.
    /// </summary>
    public static AudioSettings Create(AudioPresetKind kind) => kind switch
    {
        AudioPresetKind.Original => new AudioSettings
        {
            HighPassEnabled = false,
            NoiseGateEnabled = false,
            CompressorEnabled = false,
            LimiterEnabled = true,
            PresenceEqDb = 0,
            AirEqDb = 0
        },
        AudioPresetKind.ChatClear => new AudioSettings
        {
            HighPassEnabled = true,
            HighPassHz = 80,
            NoiseGateEnabled = true,
            GateThresholdDb = -52,
            PresenceEqDb = 2,
            AirEqDb = 1,
            CompressorEnabled = true,
            CompressorThresholdDb = -18,
            CompressorRatio = 3,
            LimiterEnabled = true
        },
        AudioPresetKind.LiveWarm => new AudioSettings
        {
            HighPassEnabled = true,
            HighPassHz = 75,
            NoiseGateEnabled = true,
            GateThresholdDb = -50,
            LowEqDb = 1.5f,
            PresenceEqDb = 1.2f,
            AirEqDb = 1.2f,
            CompressorEnabled = true,
            CompressorThresholdDb = -20,
            CompressorRatio = 3.5f,
            DeEsserEnabled = true,
            DeEsserStrength = 0.25f,
            LimiterEnabled = true
        },
        AudioPresetKind.SingingNatural => new AudioSettings
        {
            HighPassEnabled = true,
            HighPassHz = 70,
            NoiseGateEnabled = true,
            GateThresholdDb = -56,
            LowEqDb = 0.8f,
            PresenceEqDb = 0.8f,
            AirEqDb = 1.5f,
            CompressorEnabled = true,
            CompressorThresholdDb = -16,
            CompressorRatio = 2,
            DeEsserEnabled = true,
            DeEsserStrength = 0.2f,
            ReverbEnabled = true,
            ReverbMix = 0.16f,
            ReverbRoomSize = 0.52f,
            ReverbDecay = 0.55f,
            ReverbPreDelayMs = 22,
            LimiterEnabled = true
        },
        AudioPresetKind.HighEnergy => new AudioSettings
        {
            HighPassEnabled = true,
            HighPassHz = 90,
            NoiseGateEnabled = true,
            GateThresholdDb = -48,
            PresenceEqDb = 3,
            AirEqDb = 1,
            CompressorEnabled = true,
            CompressorThresholdDb = -23,
            CompressorRatio = 5,
            DeEsserEnabled = true,
            DeEsserStrength = 0.4f,
            LimiterEnabled = true
        },
        AudioPresetKind.NoiseReductionOnly => new AudioSettings
        {
            HighPassEnabled = true,
            HighPassHz = 80,
            NoiseGateEnabled = true,
            GateThresholdDb = -50,
            NoiseReductionEnabled = true,
            NoiseReductionStrength = 0.6f,
            NoiseReductionMaxDb = 20,
            CompressorEnabled = false,
            LimiterEnabled = true,
            PresenceEqDb = 0,
            AirEqDb = 0
        },
        _ => new AudioSettings()
    };
}
