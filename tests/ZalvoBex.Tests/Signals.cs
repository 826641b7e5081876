/*
 * Makes 48 kHz mono test signals and measures them: sines and seeded noise with samples in
 * [-amplitude, amplitude), plus peak and RMS of any span.
 */
namespace ZalvoBex.Tests;

internal static class Signals
{
    public const int Rate = 48000;

    /// <summary>
    /// Sample count is Rate times seconds, truncated; 0.2 s gives 9600 samples.
    /// </summary>
    public static float[] Sine(float hz, float amplitude, double seconds) =>
        Enumerable.Range(0, (int)(Rate * seconds)).Select(i => amplitude * MathF.Sin(2f * MathF.PI * hz * i / Rate)).ToArray();

    public static float[] Noise(float amplitude, double seconds, int seed = 7)
    {
        // A fixed seed gives the same noise on every run, so level thresholds stay repeatable.
        var random = new Random(seed);
        return Enumerable.Range(0, (int)(Rate * seconds)).Select(_ => amplitude * (float)(random.NextDouble() * 2 - 1)).ToArray();
    }

    public static float Peak(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(sample));
        return peak;
    }

    public static float Rms(ReadOnlySpan<float> samples)
    {
        var sum = 0.0;
        foreach (var sample in samples) sum += sample * sample;
        // Dividing by at least 1 makes an empty span return 0 instead of NaN.
        return (float)Math.Sqrt(sum / Math.Max(samples.Length, 1));
    }
}
