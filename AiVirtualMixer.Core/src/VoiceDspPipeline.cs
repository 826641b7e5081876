/*
 * Runs a voice-processing chain over interleaved sample buffers. Process reads one configuration
 * snapshot and, per frame, applies input gain, high-pass, noise reduction and three EQ bands per
 * channel. It then applies a gate and compressor driven by the frame's peak across channels, a
 * de-esser, pitch correction detected on the channel mix and applied per channel, reverb, level
 * matching against the raw input power, output gain and an optional soft limiter. Update swaps in
 * a fully rebuilt configuration, so all filter state, envelopes and noise estimates start fresh
 * after a settings change.
 */
using System;
using System.Linq;
using System.Threading;

namespace AiVirtualMixer.Core;

public sealed class VoiceDspPipeline
{
    /// <summary>
    /// Replaced whole rather than edited, so a buffer sees either the old or the new settings and
    /// filter state, never a mix of the two.
    /// </summary>
    private DspConfiguration _configuration;

    public VoiceDspPipeline(AudioSettings settings, int sampleRate, int channels)
    {
        _configuration = new DspConfiguration(settings, sampleRate, channels);
    }

    public AudioSettings Settings => Volatile.Read(ref _configuration).Settings;

    /// <summary>
    /// The volatile write publishes the rebuilt configuration; a buffer already inside Process
    /// keeps the one it read.
    /// </summary>
    public void Update(AudioSettings settings, int sampleRate, int channels) => Volatile.Write(ref _configuration, new DspConfiguration(settings, sampleRate, channels));

    public DspProcessMetrics Process(Span<float> samples, int channels)
    {
        // Read once so that the whole buffer uses a single configuration even if Update runs
        // meanwhile.
        var configuration = Volatile.Read(ref _configuration);
        var settings = configuration.Settings;
        var inputPeak = 0f;
        var outputPeak = 0f;
        var clipCount = 0;

        var inputGain = DbToLinear(settings.InputGainDb);
        var outputGain = DbToLinear(settings.OutputGainDb);
        var gateOpen = DbToLinear(settings.GateThresholdDb);
        // Fixed de-esser trigger level, about 0.063 linear.
        var deEsserThreshold = DbToLinear(-24f);
        // Muted buffers still report the input peak but output silence, and no filter or envelope
        // state advances.
        if (settings.Muted)
        {
            foreach (var sample in samples)
            {
                inputPeak = Math.Max(inputPeak, Math.Abs(sample));
            }
            samples.Clear();
            return new DspProcessMetrics(inputPeak, 0f, 0, configuration.PitchCorrection.DetectedPitchHz);
        }

        // A zero channel count is processed as mono, as the configuration built one channel for it.
        channels = Math.Max(channels, 1);
        // Steps through one interleaved frame at a time; trailing samples that don't fill a whole
        // frame are left unchanged.
        for (var frame = 0; frame + channels <= samples.Length; frame += channels)
        {
            var processedPeak = 0f;
            var referencePower = 0f;

            for (var channel = 0; channel < channels; channel++)
            {
                var source = samples[frame + channel];
                inputPeak = Math.Max(inputPeak, Math.Abs(source));
                // Mean square of the raw, pre-gain input across channels; this is the reference
                // for level matching.
                referencePower += source * source / channels;
                var value = source * inputGain;

                // Each stage keeps its own per-channel state, which advances only while the stage
                // is enabled.
                if (settings.HighPassEnabled)
                {
                    value = configuration.HighPass[channel].Transform(value);
                }

                if (settings.NoiseReductionEnabled)
                {
                    value = configuration.SpectralDenoisers[channel].Process(value, settings.NoiseReductionStrength, settings.NoiseReductionNaturalness, settings.NoiseReductionMaxDb);
                }

                value = configuration.LowEq[channel].Transform(value);
                value = configuration.PresenceEq[channel].Transform(value);
                value = configuration.AirEq[channel].Transform(value);
                samples[frame + channel] = value;
                processedPeak = Math.Max(processedPeak, Math.Abs(value));
            }

            // Gate and compressor share one envelope across channels, driven by the loudest
            // processed channel, so all channels receive the same gain.
            var gate = settings.NoiseGateEnabled ? configuration.UpdateGate(processedPeak, gateOpen) : 1f;
            var compression = settings.CompressorEnabled ? configuration.UpdateCompressor(processedPeak) : 1f;
            var monoSource = 0f;

            for (var channel = 0; channel < channels; channel++)
            {
                var value = samples[frame + channel] * gate * compression;
                if (settings.DeEsserEnabled)
                {
                    var high = configuration.DeEsserHighPass[channel].Transform(value);
                    // A per-sample decision: when the band above roughly 5.8 kHz exceeds the
                    // threshold, that band is reduced by the strength, and a strength of 1 removes
                    // it.
                    if (Math.Abs(high) > deEsserThreshold)
                    {
                        value -= high * settings.DeEsserStrength;
                    }
                }
                samples[frame + channel] = value;
                // The channel average of the gated, compressed signal drives pitch detection.
                monoSource += value / channels;
            }

            // Runs once per frame before ProcessChannel so every channel uses the same ratio.
            // While pitch correction is disabled the detector isn't fed, and the metrics keep its
            // last pitch.
            var pitchRatio = settings.PitchCorrectionEnabled ? configuration.PitchCorrection.Update(monoSource, settings) : 1f;
            var processedPower = 0f;
            for (var channel = 0; channel < channels; channel++)
            {
                var value = samples[frame + channel];
                if (settings.PitchCorrectionEnabled)
                {
                    value = configuration.PitchCorrection.ProcessChannel(channel, value, pitchRatio);
                }
                if (settings.ReverbEnabled)
                {
                    value = configuration.Reverb[channel].Process(value, settings.ReverbMix);
                }

                samples[frame + channel] = value;
                processedPower += value * value / channels;
            }

            // Steers processed loudness back toward the raw input's loudness, by a factor between
            // 0.5 and 2.
            var levelMatch = settings.LevelMatchEnabled ? configuration.UpdateLevelMatch(referencePower, processedPower) : 1f;
            for (var channel = 0; channel < channels; channel++)
            {
                var value = samples[frame + channel] * levelMatch * outputGain;
                if (settings.LimiterEnabled)
                {
                    value = SoftLimit(value);
                }

                // With the limiter on, the output is clamped to 0.995, so clips are counted only
                // when the limiter is off.
                if (Math.Abs(value) >= 0.999f)
                {
                    clipCount++;
                }

                samples[frame + channel] = value;
                outputPeak = Math.Max(outputPeak, Math.Abs(value));
            }
        }

        return new DspProcessMetrics(inputPeak, outputPeak, clipCount, configuration.PitchCorrection.DetectedPitchHz);
    }

    /// <summary>
    /// Decibels to amplitude: 0 dB gives 1, -6 dB about 0.5, and +20 dB gives 10.
    /// </summary>
    public static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// The 1e-7 floor maps silence to -140 dB rather than negative infinity.
    /// </summary>
    public static float LinearToDb(float linear) => 20f * MathF.Log10(Math.Max(linear, 0.0000001f));

    /// <summary>
    /// Passes magnitudes up to 0.95 unchanged and maps larger ones onto an exponential curve
    /// approaching 0.995; an input of 1.0 becomes about 0.965.
    /// </summary>
    private static float SoftLimit(float value)
    {
        const float CeilingStart = 0.95f;
        var magnitude = Math.Abs(value);
        if (magnitude <= CeilingStart) return value;

        var compressed = CeilingStart + (1f - MathF.Exp(-(magnitude - CeilingStart) * 8f)) * 0.045f;
        return Math.Clamp(MathF.CopySign(compressed, value), -0.995f, 0.995f);
    }

    /// <summary>
    /// Holds everything derived from one settings snapshot: per-channel filters, noise reducers,
    /// reverbs and the pitch corrector, plus the gate, compressor and level-match envelopes shared
    /// across channels. A channel count below one is built as a single channel.
    /// </summary>
    private sealed class DspConfiguration
    {
        private readonly float _gateAttack;
        private readonly float _gateRelease;
        private readonly float _compressorAttack;
        private readonly float _compressorRelease;
        private float _gateEnvelope;
        private float _compressorEnvelope;
        private float _referencePower;
        private float _processedPower;
        /// <summary>
        /// Level matching starts at unity gain.
        /// </summary>
        private float _levelMatchGain = 1f;

        public DspConfiguration(AudioSettings settings, int sampleRate, int channels)
        {
            Settings = settings;
            var channelCount = Math.Max(channels, 1);
            HighPass = Enumerable.Range(0, channelCount).Select(_ => Biquad.HighPass(sampleRate, settings.HighPassHz, 0.707f)).ToArray();
            LowEq = Enumerable.Range(0, channelCount).Select(_ => Biquad.Peaking(sampleRate, 250f, 0.9f, settings.LowEqDb)).ToArray();
            PresenceEq = Enumerable.Range(0, channelCount).Select(_ => Biquad.Peaking(sampleRate, 3000f, 0.9f, settings.PresenceEqDb)).ToArray();
            AirEq = Enumerable.Range(0, channelCount).Select(_ => Biquad.Peaking(sampleRate, 8000f, 0.8f, settings.AirEqDb)).ToArray();
            DeEsserHighPass = Enumerable.Range(0, channelCount).Select(_ => Biquad.HighPass(sampleRate, 5800f, 0.8f)).ToArray();
            SpectralDenoisers = Enumerable.Range(0, channelCount).Select(_ => new SpectralNoiseReducer()).ToArray();
            Reverb = Enumerable.Range(0, channelCount).Select(channel => new RoomReverb(sampleRate, channel, settings)).ToArray();
            PitchCorrection = new PitchCorrectionProcessor(sampleRate, channelCount);
            _gateAttack = TimeCoefficient(0.004f, sampleRate);
            _gateRelease = TimeCoefficient(0.120f, sampleRate);
            _compressorAttack = TimeCoefficient(0.008f, sampleRate);
            _compressorRelease = TimeCoefficient(0.150f, sampleRate);
        }

        public AudioSettings Settings { get; }
        public Biquad[] HighPass { get; }
        public Biquad[] LowEq { get; }
        public Biquad[] PresenceEq { get; }
        public Biquad[] AirEq { get; }
        public Biquad[] DeEsserHighPass { get; }
        public SpectralNoiseReducer[] SpectralDenoisers { get; }
        public RoomReverb[] Reverb { get; }
        public PitchCorrectionProcessor PitchCorrection { get; }

        public float UpdateGate(float peak, float threshold)
        {
            // The closed-gate floor is 0.06 (about -24 dB), not silence. The envelope starts at 0,
            // so the gate opens from fully closed.
            var target = peak >= threshold ? 1f : 0.06f;
            var coefficient = target > _gateEnvelope ? _gateAttack : _gateRelease;
            _gateEnvelope += (target - _gateEnvelope) * coefficient;
            return _gateEnvelope;
        }

        /// <summary>
        /// Gain reduction is the overshoot above the threshold times 1 - 1/ratio. With a -18 dB
        /// threshold, a -6 dB envelope and ratio 4, that is 12 - 3 = 9 dB of cut, a gain of about
        /// 0.35. Ratios below 1 act as 1, which cuts nothing.
        /// </summary>
        public float UpdateCompressor(float peak)
        {
            var coefficient = peak > _compressorEnvelope ? _compressorAttack : _compressorRelease;
            _compressorEnvelope += (peak - _compressorEnvelope) * coefficient;
            var levelDb = LinearToDb(_compressorEnvelope);
            if (levelDb <= Settings.CompressorThresholdDb) return 1f;
            var overshoot = levelDb - Settings.CompressorThresholdDb;
            var reductionDb = -(overshoot - overshoot / Math.Max(Settings.CompressorRatio, 1f));
            return DbToLinear(reductionDb);
        }

        public float UpdateLevelMatch(float referencePower, float processedPower)
        {
            // Both powers are smoothed with a step of 0.0012 per frame, about 830 frames, before
            // being compared, and the gain itself moves 0.0008 per frame, so corrections are slow.
            _referencePower += (referencePower - _referencePower) * 0.0012f;
            _processedPower += (processedPower - _processedPower) * 0.0012f;
            // While either smoothed power is near zero, the previous gain is kept rather than
            // dividing by silence.
            if (_referencePower < 0.0000001f || _processedPower < 0.0000001f) return _levelMatchGain;

            var target = Math.Clamp(MathF.Sqrt(_referencePower / _processedPower), 0.5f, 2f);
            _levelMatchGain += (target - _levelMatchGain) * 0.0008f;
            return _levelMatchGain;
        }

        /// <summary>
        /// One-pole coefficient for a time constant, with 1 ms as the shortest; 4 ms at 48 kHz
        /// gives about 0.0052 per sample.
        /// </summary>
        private static float TimeCoefficient(float seconds, int sampleRate) => 1f - MathF.Exp(-1f / (Math.Max(seconds, 0.001f) * sampleRate));
    }

    /// <summary>
    /// Two-pole, two-zero IIR filter in direct form I, with coefficients normalised by a0.
    /// </summary>
    private sealed class Biquad
    {
        private readonly float _b0;
        private readonly float _b1;
        private readonly float _b2;
        private readonly float _a1;
        private readonly float _a2;
        private float _x1;
        private float _x2;
        private float _y1;
        private float _y2;

        private Biquad(float b0, float b1, float b2, float a1, float a2)
        {
            _b0 = b0;
            _b1 = b1;
            _b2 = b2;
            _a1 = a1;
            _a2 = a2;
        }

        public static Biquad HighPass(int sampleRate, float frequency, float q)
        {
            // The frequency is clamped to between 20 Hz and 0.45 of the sample rate.
            var omega = 2f * MathF.PI * Math.Clamp(frequency, 20f, sampleRate * 0.45f) / sampleRate;
            var alpha = MathF.Sin(omega) / (2f * q);
            var cosine = MathF.Cos(omega);
            return Normalize((1f + cosine) / 2f, -(1f + cosine), (1f + cosine) / 2f, 1f + alpha, -2f * cosine, 1f - alpha);
        }

        public static Biquad Peaking(int sampleRate, float frequency, float q, float gainDb)
        {
            // Gains under 0.01 dB return a pass-through filter.
            if (MathF.Abs(gainDb) < 0.01f) return new Biquad(1f, 0f, 0f, 0f, 0f);
            var omega = 2f * MathF.PI * Math.Clamp(frequency, 20f, sampleRate * 0.45f) / sampleRate;
            var alpha = MathF.Sin(omega) / (2f * q);
            // The amplitude is the square root of the linear gain, because the peaking formula
            // splits the gain between numerator and denominator.
            var amplitude = MathF.Pow(10f, gainDb / 40f);
            var cosine = MathF.Cos(omega);
            return Normalize(1f + alpha * amplitude, -2f * cosine, 1f - alpha * amplitude, 1f + alpha / amplitude, -2f * cosine, 1f - alpha / amplitude);
        }

        public float Transform(float value)
        {
            var result = _b0 * value + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = value;
            _y2 = _y1;
            _y1 = result;
            return result;
        }

        private static Biquad Normalize(float b0, float b1, float b2, float a0, float a1, float a2) =>
            new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }
}
