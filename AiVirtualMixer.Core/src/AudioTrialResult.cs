namespace AiVirtualMixer.Core;

/// <summary>
/// Under one second of samples only Summary is set; RecommendedSettings then stays null.
/// </summary>
public sealed record AudioTrialResult
{
    public string Summary { get; init; } = "";
    public float AverageLoudnessDb { get; init; }
    public float PeakDb { get; init; }
    public int ClippingSamples { get; init; }
    public float NoiseFloorDb { get; init; }
    public float SignalToNoiseDb { get; init; }
    public float SilencePercent { get; init; }
    public float DynamicRangeDb { get; init; }
    public float LowFrequencyRatio { get; init; }
    public float SibilanceRatio { get; init; }
    public AudioSettings? RecommendedSettings { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = [];
}
