/*
 * Holds one immutable snapshot of every mixer option: device selection, buffering, gains, and
 * per-stage enable flags with their parameters. Changes are made by building a new record, for
 * example with a with-expression.
 */
namespace AiVirtualMixer.Core;

public sealed record AudioSettings
{
    public string InputDeviceId { get; init; } = "";
    public string VirtualOutputDeviceId { get; init; } = "";
    public string MonitorOutputDeviceId { get; init; } = "";

    public int BufferMilliseconds { get; init; } = 10;

    public float InputGainDb { get; init; } = 0f;
    public float OutputGainDb { get; init; } = 0f;
    public bool Muted { get; init; } = false;

    public bool HighPassEnabled { get; init; } = true;
    public float HighPassHz { get; init; } = 80f;

    public bool NoiseGateEnabled { get; init; } = true;
    public float GateThresholdDb { get; init; } = -52f;

    public bool NoiseReductionEnabled { get; init; } = false;
    public float NoiseReductionStrength { get; init; } = 0.55f;
    public float NoiseReductionNaturalness { get; init; } = 0.70f;
    public float NoiseReductionMaxDb { get; init; } = 18f;

    public float LowEqDb { get; init; } = 0f;
    /// <summary>
    /// These non-zero defaults mean an instance built with new gets a slight presence and air lift,
    /// and the Original preset sets both to zero explicitly.
    /// </summary>
    public float PresenceEqDb { get; init; } = 2f;
    public float AirEqDb { get; init; } = 1f;

    public bool CompressorEnabled { get; init; } = true;
    public float CompressorThresholdDb { get; init; } = -18f;
    public float CompressorRatio { get; init; } = 3f;

    /// <summary>
    /// Enabled by default, so any preset that does not set it, including Original, keeps the
    /// de-esser on.
    /// </summary>
    public bool DeEsserEnabled { get; init; } = true;
    public float DeEsserStrength { get; init; } = 0.35f;

    public bool LimiterEnabled { get; init; } = true;

    public bool ReverbEnabled { get; init; } = false;
    public float ReverbMix { get; init; } = 0.18f;
    public float ReverbRoomSize { get; init; } = 0.48f;
    public float ReverbDecay { get; init; } = 0.52f;
    public float ReverbPreDelayMs { get; init; } = 18f;
    public float ReverbLowCutHz { get; init; } = 140f;
    public float ReverbHighCutHz { get; init; } = 8500f;

    public bool PitchCorrectionEnabled { get; init; } = false;
    public float PitchCorrectionStrength { get; init; } = 0.65f;
    public float PitchRetuneSpeed { get; init; } = 0.45f;
    public int PitchKey { get; init; } = 0;
    public PitchScale PitchScale { get; init; } = PitchScale.Chromatic;

    public bool LevelMatchEnabled { get; init; } = true;

    public bool Bypass { get; init; } = false;

    /// <summary>
    /// Computed on each access rather than cached, so every read returns a new record built by
    /// AudioPresets. Its values match the initializers above because ChatClear restates them.
    /// </summary>
    public static AudioSettings Default => AudioPresets.Create(AudioPresetKind.ChatClear);
}
