/*
 * Feeds synthetic signals through VoiceDspPipeline and checks both the processed samples and the
 * DspProcessMetrics it returns. A test starts from settings with every default stage off and turns
 * on one stage, so any change in level comes from that stage. Run processes a copy of the input in
 * place, which keeps the source signal for comparison.
 */
using AiVirtualMixer.Core;

namespace ZalvoBex.Tests;

public class VoiceDspPipelineTests
{
    /// <summary>
    /// Zero presence and air EQ together with the disabled stages leave a signal unchanged unless a
    /// test turns something on.
    /// </summary>
    private static readonly AudioSettings Clean = new()
    {
        HighPassEnabled = false, NoiseGateEnabled = false, CompressorEnabled = false, DeEsserEnabled = false,
        LimiterEnabled = false, LevelMatchEnabled = false, PresenceEqDb = 0, AirEqDb = 0
    };

    private static (float[] Output, DspProcessMetrics Metrics) Run(AudioSettings settings, float[] input, int channels = 1)
    {
        var output = (float[])input.Clone();
        // Process writes into the buffer it is given, so the clone is the output.
        var metrics = new VoiceDspPipeline(settings, Signals.Rate, channels).Process(output, channels);
        return (output, metrics);
    }

    [Fact]
    public void EveryStageRunsOnStereoVoice()
    {
        var mono = Signals.Sine(220f, 0.4f, 1);
        // Interleaves left and right samples, with the right channel at 0.8 times the left, so the
        // input peak stays at the left's 0.4.
        var stereo = mono.SelectMany(sample => new[] { sample, sample * 0.8f }).ToArray();
        var settings = AudioPresets.Create(AudioPresetKind.SingingNatural) with
        {
            NoiseReductionEnabled = true, PitchCorrectionEnabled = true, InputGainDb = 3, OutputGainDb = -1
        };
        var (output, metrics) = Run(settings, stereo, 2);
        Assert.Equal(0.4f, metrics.InputPeak, 0.001f);
        Assert.InRange(metrics.OutputPeak, 0.01f, 0.995f);
        Assert.All(output, sample => Assert.True(float.IsFinite(sample)));
        // The reported output peak must match the peak measured on the returned samples.
        Assert.Equal(metrics.OutputPeak, Signals.Peak(output));
        Assert.True(metrics.DetectedPitchHz > 0);
    }

    [Fact]
    public void GainStagesScaleLevel()
    {
        var input = Signals.Sine(1000f, 0.4f, 0.2);
        // -6.0206 dB is 20 log10 of 0.5, so the 0.4 sine should come out at 0.2 from either gain
        // stage.
        Assert.Equal(0.2f, Run(Clean with { InputGainDb = -6.0206f }, input).Metrics.OutputPeak, 0.002f);
        Assert.Equal(0.2f, Run(Clean with { OutputGainDb = -6.0206f }, input).Metrics.OutputPeak, 0.002f);
    }

    [Fact]
    public async Task ZeroChannelCountProcessesAsMono()
    {
        var input = Signals.Sine(1000f, 0.4f, 0.1);
        var quieter = Clean with { InputGainDb = -6.0206f };
        // Runs on a task with a ten second limit so a hang fails the test instead of blocking the
        // run; the output must match the mono run.
        var (output, _) = await Task.Run(() => Run(quieter, input, 0)).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(Run(quieter, input).Output, output);
    }

    [Fact]
    public void MuteZeroesBufferAndReportsInputOnly()
    {
        var (output, metrics) = Run(AudioSettings.Default with { Muted = true }, Signals.Sine(1000f, 0.5f, 0.1));
        Assert.All(output, sample => Assert.Equal(0f, sample));
        // Mute still measures the input before zeroing the buffer.
        Assert.Equal(0.5f, metrics.InputPeak, 0.001f);
        Assert.Equal(0f, metrics.OutputPeak);
    }

    [Fact]
    public void UpdateSwapsSettings()
    {
        var pipeline = new VoiceDspPipeline(AudioSettings.Default, Signals.Rate, 1);
        var muted = AudioSettings.Default with { Muted = true };
        pipeline.Update(muted, Signals.Rate, 1);
        // The pipeline keeps the settings object it was given, not a copy of it.
        Assert.Same(muted, pipeline.Settings);
        var buffer = Signals.Sine(1000f, 0.5f, 0.05);
        Assert.Equal(0f, pipeline.Process(buffer, 1).OutputPeak);
    }

    [Fact]
    public void LimiterHoldsCeilingAndClipsAreCountedWithoutIt()
    {
        var hot = Signals.Sine(1000f, 0.9f, 0.2);
        // +12 dB raises the 0.9 sine to about 3.58, well past full scale, so only the limiter
        // keeps the peak under 1.
        var limited = Run(Clean with { InputGainDb = 12, LimiterEnabled = true }, hot);
        Assert.InRange(limited.Metrics.OutputPeak, 0.95f, 0.995f);
        Assert.Equal(0, limited.Metrics.ClippedSamples);
        Assert.True(Run(Clean with { InputGainDb = 12 }, hot).Metrics.ClippedSamples > 0);
    }

    [Fact]
    public void GateAttenuatesSignalBelowThreshold()
    {
        // An amplitude of 0.001 is -60 dBFS: below a -40 dB threshold and above a -70 dB one.
        var quiet = Signals.Sine(1000f, 0.001f, 1);
        var gated = Run(Clean with { NoiseGateEnabled = true, GateThresholdDb = -40 }, quiet).Output;
        var open = Run(Clean with { NoiseGateEnabled = true, GateThresholdDb = -70 }, quiet).Output;
        // Only the second half is measured, after the gate has settled; a closed gate leaves 0.06
        // of the signal, about -24 dB.
        Assert.Equal(0.06f * 0.001f, Signals.Peak(gated.AsSpan(Signals.Rate / 2)), 0.00001f);
        Assert.Equal(0.001f, Signals.Peak(open.AsSpan(Signals.Rate / 2)), 0.00002f);
    }

    [Fact]
    public void NoiseReductionLowersSteadyNoise()
    {
        var noise = Signals.Noise(0.005f, 2);
        var output = Run(Clean with { NoiseReductionEnabled = true, NoiseReductionStrength = 1f, NoiseReductionMaxDb = 24 }, noise).Output;
        // The first second is skipped so the noise estimate can settle before the RMS must fall
        // below half.
        var tail = Signals.Rate;
        Assert.True(Signals.Rms(output.AsSpan(tail)) < Signals.Rms(noise.AsSpan(tail)) * 0.5f);
    }

    [Fact]
    public void ReverbLeavesTailAfterImpulse()
    {
        var impulse = new float[Signals.Rate / 2];
        impulse[0] = 1f;
        var wet = Run(Clean with { ReverbEnabled = true, ReverbMix = 0.5f }, impulse).Output;
        var dry = Run(Clean, impulse).Output;
        // From 100 ms on only a reverb tail can be non-zero; the dry run leaves every sample after
        // the impulse at 0.
        Assert.True(Signals.Peak(wet.AsSpan(Signals.Rate / 10)) > 0.001f);
        Assert.Equal(0f, Signals.Peak(dry.AsSpan(1)));
    }

    [Fact]
    public void PitchCorrectionReportsDetectedPitch()
    {
        var metrics = Run(Clean with { PitchCorrectionEnabled = true }, Signals.Sine(220f, 0.5f, 0.5)).Metrics;
        Assert.Equal(220f, metrics.DetectedPitchHz, 2f);
        // Silence is expected to report no pitch, as 0.
        Assert.Equal(0f, Run(Clean with { PitchCorrectionEnabled = true }, new float[Signals.Rate / 2]).Metrics.DetectedPitchHz);
    }
}
