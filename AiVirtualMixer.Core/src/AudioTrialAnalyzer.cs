/*
 * Measures a mono test recording and turns the measurements into recommended processing settings
 * plus the reasons for them. Analyze makes one pass over every sample for peak, clipping, silence
 * and overall RMS. It then makes a second pass over fixed 2048-sample windows for per-window RMS
 * and three single-frequency energies. BuildRecommendation starts from the ChatClear preset and
 * applies threshold rules in a fixed order, so later rules can overwrite fields set by earlier
 * ones.
 */
namespace AiVirtualMixer.Core;

public sealed class AudioTrialAnalyzer
{
    public AudioTrialResult Analyze(float[] monoSamples, int sampleCount, int sampleRate)
    {
        // A count larger than the buffer is cut to its length, so the loops never read past the
        // array.
        sampleCount = Math.Clamp(sampleCount, 0, monoSamples.Length);
        // Anything shorter than one second of audio returns a result carrying only a summary
        // message, with no metrics or settings.
        if (sampleCount < sampleRate)
        {
            return new AudioTrialResult { Summary = "有效试音不足 1 秒，请重新试音。" };
        }

        float peak = 0f;
        int clipped = 0;
        int silence = 0;
        double sum = 0;
        var windows = new List<float>();
        double lowEnergy = 0;
        double highEnergy = 0;
        double sibilanceEnergy = 0;

        for (int i = 0; i < sampleCount; i++)
        {
            float v = monoSamples[i];
            float abs = MathF.Abs(v);
            peak = MathF.Max(peak, abs);
            if (abs >= 0.995f) clipped++;
            // Samples quieter than -55 dB count toward the silence percentage.
            if (abs < VoiceDspPipeline.DbToLinear(-55f)) silence++;
            sum += v * v;
        }

        const int hop = 2048;
        // The windows do not overlap, and a trailing partial window is dropped.
        for (int start = 0; start + hop <= sampleCount; start += hop)
        {
            double ss = 0;
            for (int j = 0; j < hop; j++) ss += monoSamples[start + j] * monoSamples[start + j];
            windows.Add(MathF.Sqrt((float)(ss / hop)));
            lowEnergy += GoertzelPower(monoSamples, start, hop, sampleRate, 160f);
            highEnergy += GoertzelPower(monoSamples, start, hop, sampleRate, 1800f);
            sibilanceEnergy += GoertzelPower(monoSamples, start, hop, sampleRate, 7000f);
        }

        windows.Sort();
        // The sorted window levels are read as percentiles. With 50 windows, index 10 (the 20th
        // percentile) is taken as the noise floor and index 45 (the 90th percentile) as the speech
        // level.
        int noiseIndex = Math.Clamp((int)(windows.Count * 0.20), 0, windows.Count - 1);
        int speechIndex = Math.Clamp((int)(windows.Count * 0.90), 0, windows.Count - 1);
        float noise = windows[noiseIndex];
        float rms = MathF.Sqrt((float)(sum / sampleCount));
        float noiseFloorDb = VoiceDspPipeline.LinearToDb(noise);
        float loudnessDb = VoiceDspPipeline.LinearToDb(rms);
        // The signal-to-noise ratio is floored at 0 dB.
        float snr = Math.Max(0, loudnessDb - noiseFloorDb);
        float dynamicRange = VoiceDspPipeline.LinearToDb(windows[speechIndex]) - noiseFloorDb;
        // Both ratios compare against the 1800 Hz energy, which is floored at 1e-6 so that silent
        // input cannot divide by zero.
        float lowRatio = (float)(lowEnergy / Math.Max(highEnergy, 1e-6));
        float sibilanceRatio = (float)(sibilanceEnergy / Math.Max(highEnergy, 1e-6));

        return BuildRecommendation(loudnessDb, VoiceDspPipeline.LinearToDb(peak), clipped, noiseFloorDb, snr,
            silence / (float)sampleCount * 100f, dynamicRange, lowRatio, sibilanceRatio);
    }

    private static AudioTrialResult BuildRecommendation(float loudnessDb, float peakDb, int clipped, float noiseFloorDb,
        float snr, float silencePercent, float dynamicRange, float lowRatio, float sibilanceRatio)
    {
        var settings = AudioPresets.Create(AudioPresetKind.ChatClear);
        var reasons = new List<string>();
        // The clipping branch takes precedence over the quiet-input branch. With a peak of -0.5
        // dB, the gain becomes -2.5 dB, which brings the peak near -3 dB.
        if (peakDb > -1f || clipped > 0)
        {
            settings = settings with { InputGainDb = Math.Clamp(-3f - peakDb, -12f, 0f), CompressorThresholdDb = -21f, CompressorRatio = 4f };
            reasons.Add($"检测到 {clipped} 个接近削波的采样，建议降低输入增益并加强保护；仍保留约 3 dB 余量。");
        }
        else if (loudnessDb < -28f)
        {
            // For example, a loudness of -29 dB gives +7 dB of gain, and -35 dB gives 13 dB, which
            // is clamped to 8.
            float gain = Math.Clamp(-22f - loudnessDb, 1f, 8f);
            settings = settings with { InputGainDb = gain };
            reasons.Add($"输入偏小，建议 +{gain:0.#} dB 输入增益，并保留削波余量。");
        }
        else
        {
            reasons.Add("未检测到明显削波，采用稳健的直播人声增益与限幅保护。");
        }

        if (noiseFloorDb > -45f || snr < 20f)
        {
            // The gate opens 7 dB above the noise floor, limited to -55..-40 dB. For example, a
            // floor of -50 dB gives -43 dB.
            settings = settings with { NoiseReductionEnabled = true, NoiseReductionStrength = 0.55f, NoiseReductionNaturalness = 0.72f, NoiseReductionMaxDb = 18f, NoiseGateEnabled = true, GateThresholdDb = Math.Clamp(noiseFloorDb + 7f, -55f, -40f) };
            reasons.Add("环境底噪明显，建议启用轻度降噪和柔和噪声门；强降噪可能影响自然度。");
        }
        if (lowRatio > 1.6f)
        {
            settings = settings with { LowEqDb = -2f, HighPassHz = 90f };
            reasons.Add("低频能量偏多，建议轻微清理近讲浑浊感。");
        }
        if (sibilanceRatio > 0.65f)
        {
            settings = settings with { DeEsserEnabled = true, DeEsserStrength = 0.30f };
            reasons.Add("6–8 kHz 齿音能量偏强，建议启用轻度去齿音。");
        }
        if (dynamicRange > 18f)
        {
            // This rule overwrites any compressor settings from the clipping branch, for example
            // ratio 4 becomes 3.5.
            settings = settings with { CompressorThresholdDb = -21f, CompressorRatio = 3.5f };
            reasons.Add("音量起伏较大，建议轻度压缩以稳定直播听感。");
        }

        return new AudioTrialResult
        {
            AverageLoudnessDb = loudnessDb,
            PeakDb = peakDb,
            ClippingSamples = clipped,
            NoiseFloorDb = noiseFloorDb,
            SignalToNoiseDb = snr,
            SilencePercent = silencePercent,
            DynamicRangeDb = dynamicRange,
            LowFrequencyRatio = lowRatio,
            SibilanceRatio = sibilanceRatio,
            RecommendedSettings = settings,
            Reasons = reasons,
            Summary = "试音完成：推荐以自然与安全为优先，可先 A/B 试听再应用。"
        };
    }

    private static double GoertzelPower(float[] samples, int start, int length, int sampleRate, float targetHz)
    {
        // The target is rounded to the nearest bin. At 48 kHz with 2048 samples, 160 Hz gives k =
        // 7, which is about 164 Hz.
        int k = (int)MathF.Round(targetHz * length / sampleRate);
        double omega = 2 * Math.PI * k / length;
        double coeff = 2 * Math.Cos(omega);
        double s0 = 0, s1 = 0;
        for (int i = 0; i < length; i++)
        {
            double s2 = samples[start + i] + coeff * s0 - s1;
            s1 = s0;
            s0 = s2;
        }
        // This returns the squared magnitude of bin k, without normalisation.
        return s1 * s1 + s0 * s0 - coeff * s0 * s1;
    }
}
