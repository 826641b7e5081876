/*
 * Feeds generated tones through the trial analyzer and verifies its measurements, the settings it
 * recommends and the reasons it gives. Each test shapes one property of the input, such as level,
 * clipping, pauses, length or frequency, and checks the part of the recommendation that property
 * drives.
 */
using AiVirtualMixer.Core;

namespace ZalvoBex.Tests;

public class AudioTrialAnalyzerTests
{
    private static AudioTrialResult Analyze(float[] samples) => new AudioTrialAnalyzer().Analyze(samples, samples.Length, Signals.Rate);

    [Fact]
    public void SteadyVoiceGetsMeasurementsAndRecommendation()
    {
        // An amplitude of 0.3 peaks at 20·log10(0.3) ≈ −10.5 dB, and its RMS of 0.3/√2 ≈ 0.212 is
        // about −13.5 dB, matching both expected values.
        var result = Analyze(Signals.Sine(1000f, 0.3f, 1.5));
        Assert.Equal(-13.5f, result.AverageLoudnessDb, 0.3f);
        Assert.Equal(-10.5f, result.PeakDb, 0.3f);
        Assert.Equal(0, result.ClippingSamples);
        Assert.NotNull(result.RecommendedSettings);
        Assert.Equal("未检测到明显削波，采用稳健的直播人声增益与限幅保护。", result.Reasons[0]);
        Assert.StartsWith("试音完成", result.Summary);
        // A steady tone has no quiet windows, so its noise floor is its own level and the SNR is 0.
        Assert.True(result.SignalToNoiseDb < 1f);
        Assert.True(result.RecommendedSettings!.NoiseReductionEnabled);
        Assert.Equal(-40f, result.RecommendedSettings.GateThresholdDb);
    }

    [Fact]
    public void UnderOneSecondGivesOnlySummary()
    {
        var samples = Signals.Sine(1000f, 0.3f, 2);
        // Rate − 1 samples is one short of a second, so only a summary is expected; a negative
        // count gives no recommendation either, while int.MaxValue over a two-second buffer still
        // yields one.
        var result = new AudioTrialAnalyzer().Analyze(samples, Signals.Rate - 1, Signals.Rate);
        Assert.Null(result.RecommendedSettings);
        Assert.Empty(result.Reasons);
        Assert.Equal(0f, result.PeakDb);
        Assert.Contains("不足 1 秒", result.Summary);
        Assert.Null(new AudioTrialAnalyzer().Analyze(samples, -5, Signals.Rate).RecommendedSettings);
        Assert.NotNull(new AudioTrialAnalyzer().Analyze(samples, int.MaxValue, Signals.Rate).RecommendedSettings);
    }

    [Fact]
    public void ClippingCutsGainAndTightensCompressor()
    {
        // A full-scale sine produces clipped samples, and the expected response is a 3 dB gain cut
        // with a 4:1 ratio.
        var result = Analyze(Signals.Sine(1000f, 1f, 1.2));
        Assert.True(result.ClippingSamples > 0);
        Assert.Equal(-3f, result.RecommendedSettings!.InputGainDb, 0.1f);
        Assert.Equal(4f, result.RecommendedSettings.CompressorRatio);
        Assert.Contains("削波", result.Reasons[0]);
    }

    [Fact]
    public void QuietInputGainIsCappedAtEight()
    {
        // An amplitude of 0.02 peaks near −34 dB, and the suggested boost is expected to stop at
        // the +8 dB cap.
        var result = Analyze(Signals.Sine(1000f, 0.02f, 1.2));
        Assert.Equal(8f, result.RecommendedSettings!.InputGainDb);
        Assert.StartsWith("输入偏小，建议 +8 dB", result.Reasons[0]);
    }

    [Fact]
    public void SpeechWithPausesKeepsDenoiseOffAndCompressesRange()
    {
        var samples = Signals.Sine(1000f, 0.3f, 2);
        // Zeroing the first 30% creates quiet windows, so the noise floor falls and the SNR is
        // expected to exceed 20 dB.
        Array.Clear(samples, 0, samples.Length * 3 / 10);
        var result = Analyze(samples);
        var settings = result.RecommendedSettings!;
        Assert.True(result.SignalToNoiseDb > 20f);
        Assert.False(settings.NoiseReductionEnabled);
        Assert.Equal((-21f, 3.5f), (settings.CompressorThresholdDb, settings.CompressorRatio));
        Assert.True(result.SilencePercent > 25f);
        Assert.Contains(result.Reasons, reason => reason.Contains("音量起伏"));
    }

    [Fact]
    public void BandRatiosDriveLowCutAndDeEsser()
    {
        // A 160 Hz tone loads the low band and a 7 kHz tone the sibilance band; the hissy case is
        // expected to leave the low EQ at 0.
        var boomy = Analyze(Signals.Sine(160f, 0.3f, 1.2));
        Assert.True(boomy.LowFrequencyRatio > 1.6f);
        Assert.Equal((-2f, 90f), (boomy.RecommendedSettings!.LowEqDb, boomy.RecommendedSettings.HighPassHz));

        var hissy = Analyze(Signals.Sine(7000f, 0.3f, 1.2));
        Assert.True(hissy.SibilanceRatio > 0.65f);
        Assert.Equal(0.30f, hissy.RecommendedSettings!.DeEsserStrength);
        Assert.Equal(0f, hissy.RecommendedSettings.LowEqDb);
    }
}
