/*
 * Immutable value of input and output peaks and clipped-sample count; DetectedPitchHz is 0 when
 * omitted.
 */
namespace AiVirtualMixer.Core;

public readonly record struct DspProcessMetrics(
    float InputPeak,
    float OutputPeak,
    int ClippedSamples,
    float DetectedPitchHz = 0f);
