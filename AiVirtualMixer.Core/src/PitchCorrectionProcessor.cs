/*
 * Retunes a voice toward the nearest note of a chosen key and scale. For each frame, Update feeds
 * one mono sample to an autocorrelation pitch detector. It converts any detected pitch to a
 * fractional MIDI note and eases a shared ratio toward the ratio that would land on the target
 * note. ProcessChannel then applies that ratio to each channel through that channel's own granular
 * shifter. Update must run before the channel calls of a frame, so that every channel uses the
 * same freshly smoothed ratio.
 */
using System;
using System.Linq;

namespace AiVirtualMixer.Core;

internal sealed class PitchCorrectionProcessor
{
    private readonly PitchDetector _detector;
    private readonly GranularPitchShifter[] _shifters;
    /// <summary>
    /// Smoothed ratio carried between calls; it starts at 1, so there is no shift until a pitch has
    /// been found.
    /// </summary>
    private float _ratio = 1f;

    public PitchCorrectionProcessor(int sampleRate, int channels)
    {
        _detector = new PitchDetector(sampleRate);
        // One shifter per channel because each keeps its own delay buffer and grain phases; a
        // channel count below one still gets a single shifter.
        _shifters = Enumerable.Range(0, Math.Max(1, channels)).Select(_ => new GranularPitchShifter(sampleRate)).ToArray();
    }

    public float DetectedPitchHz => _detector.DetectedPitchHz;

    public float Update(float monoSample, AudioSettings settings)
    {
        var detectedPitch = _detector.Process(monoSample);
        var targetRatio = 1f;
        if (detectedPitch > 0f)
        {
            // Fractional MIDI note number: 440 Hz maps to 69 and each doubling of frequency adds
            // 12, so 220 Hz gives 57.
            var midi = 69f + 12f * MathF.Log2(detectedPitch / 440f);
            var target = FindNearestScaleNote(midi, settings.PitchKey, settings.PitchScale);
            // The correction is limited to two semitones either way and then scaled by strength,
            // so a target 3.4 semitones away at strength 0.5 moves the pitch by only 1 semitone.
            var semitoneShift = Math.Clamp(target - midi, -2f, 2f) * Math.Clamp(settings.PitchCorrectionStrength, 0f, 1f);
            // Converts semitones to a frequency ratio: +1 semitone is about 1.0595 and -2 is about
            // 0.891.
            targetRatio = MathF.Pow(2f, semitoneShift / 12f);
        }

        var speed = Math.Clamp(settings.PitchRetuneSpeed, 0f, 1f);
        // The per-call smoothing step grows with the square of speed, from 0.0006 at speed 0 to
        // 0.0256 at speed 1. With no pitch detected the target is 1, so the ratio drifts back to
        // no shift.
        var coefficient = 0.0006f + speed * speed * 0.025f;
        _ratio += (targetRatio - _ratio) * coefficient;
        return _ratio;
    }

    public float ProcessChannel(int channel, float source, float ratio) => _shifters[channel].Process(source, ratio);

    private static float FindNearestScaleNote(float midi, int key, PitchScale scale)
    {
        // In chromatic mode every semitone is allowed, so the nearest whole note wins.
        if (scale == PitchScale.Chromatic) return MathF.Round(midi);

        // Major uses its own steps; every other non-chromatic scale uses the natural-minor steps.
        ReadOnlySpan<int> intervals = scale == PitchScale.Major
            ? [0, 2, 4, 5, 7, 9, 11]
            : [0, 2, 3, 5, 7, 8, 10];
        var rounded = (int)MathF.Round(midi);
        var best = rounded;
        var bestDistance = float.MaxValue;
        // Seven consecutive candidates always contain a scale note. Example with midi 61.3, key 0
        // and major: the candidates are 58..64, the in-scale ones are 59, 60, 62 and 64, and 62
        // wins at distance 0.7. Ties need a strictly smaller distance, so midi 61.0 picks 60 over
        // 62.
        for (var candidate = rounded - 3; candidate <= rounded + 3; candidate++)
        {
            // Pitch class relative to the key; the second modulo keeps it within 0..11 when the
            // candidate lies below the key.
            var pitchClass = ((candidate - key) % 12 + 12) % 12;
            if (!intervals.Contains(pitchClass)) continue;
            var distance = Math.Abs(candidate - midi);
            if (distance >= bestDistance) continue;
            best = candidate;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>
    /// Autocorrelation pitch tracker that analyses every second sample of the last 2048, so its
    /// analysis rate is half the stream's rate.
    /// </summary>
    private sealed class PitchDetector
    {
        private const int WindowSize = 2048;
        private const int AnalysisSize = 1024;
        private const int HopSize = 512;
        private readonly int _sampleRate;
        private readonly float[] _ring = new float[WindowSize];
        private readonly float[] _analysis = new float[AnalysisSize];
        private readonly float[] _correlations = new float[HopSize + 1];
        private int _position;
        private long _samples;

        public PitchDetector(int sampleRate)
        {
            _sampleRate = sampleRate;
        }

        public float DetectedPitchHz { get; private set; }

        public float Process(float sample)
        {
            _ring[_position] = sample;
            _position = (_position + 1) % WindowSize;
            _samples++;
            // Analysis runs only once the ring has filled and then every 512 samples; between
            // analyses the last estimate is returned.
            if (_samples < WindowSize || _samples % HopSize != 0) return DetectedPitchHz;

            var mean = 0f;
            for (var index = 0; index < AnalysisSize; index++)
            {
                // After the increment above, _position points at the oldest sample, so this walks
                // the window from oldest to newest, taking every second sample.
                var value = _ring[(_position + index * 2) % WindowSize];
                _analysis[index] = value;
                mean += value;
            }
            mean /= AnalysisSize;

            var energy = 0f;
            for (var index = 0; index < AnalysisSize; index++)
            {
                _analysis[index] -= mean;
                energy += _analysis[index] * _analysis[index];
            }
            // A near-silent window, with mean power under 1e-5, reports no pitch rather than
            // correlating noise.
            if (energy / AnalysisSize < 0.00001f)
            {
                DetectedPitchHz = 0f;
                return 0f;
            }

            // Half the sample rate is the decimated analysis rate. At 48 kHz this is 24000, so
            // lags 24..342 cover roughly 1000 Hz down to 70 Hz.
            var maxFrequency = _sampleRate / 2f;
            var minLag = Math.Max(12, (int)(maxFrequency / 1000f));
            var maxLag = Math.Min(HopSize, (int)(maxFrequency / 70f));
            var bestCorrelation = 0f;
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                var cross = 0f;
                var first = 0f;
                var second = 0f;
                var count = AnalysisSize - lag;
                for (var index = 0; index < count; index++)
                {
                    var a = _analysis[index];
                    var b = _analysis[index + lag];
                    cross += a * b;
                    first += a * a;
                    second += b * b;
                }
                // Normalised correlation in the range -1..1; the floor avoids division by zero.
                var normalized = cross / MathF.Sqrt(Math.Max(first * second, 0.000000001f));
                _correlations[lag] = normalized;
                bestCorrelation = Math.Max(bestCorrelation, normalized);
            }

            var bestLag = 0;
            // Picks the shortest lag that is a local peak, scores within 8% of the best and
            // reaches at least 0.58. This way a longer multiple of the period that scores slightly
            // higher does not halve the reported pitch.
            var threshold = Math.Max(0.58f, bestCorrelation * 0.92f);
            for (var lag = minLag + 1; lag < maxLag; lag++)
            {
                if (_correlations[lag] < threshold) continue;
                if (_correlations[lag] < _correlations[lag - 1] || _correlations[lag] < _correlations[lag + 1]) continue;
                bestLag = lag;
                break;
            }

            // For example, at 48 kHz a chosen lag of 120 reports 24000 / 120 = 200 Hz.
            DetectedPitchHz = bestCorrelation >= 0.58f && bestLag > 0 ? maxFrequency / bestLag : 0f;

            return DetectedPitchHz;
        }
    }

    /// <summary>
    /// Shifts pitch by reading a delay line through two grains half a cycle apart, whose read delay
    /// sweeps according to the ratio.
    /// </summary>
    private sealed class GranularPitchShifter
    {
        private readonly int _grainSize;
        private readonly float _baseDelay;
        private readonly float[] _buffer = new float[8192];
        private int _writePosition;
        private float _phaseA;
        private float _phaseB = 0.5f;

        public GranularPitchShifter(int sampleRate)
        {
            // Grains are 28 ms long, limited to 512..2048 samples (1344 at 48 kHz); the base delay
            // keeps reads 1.25 grains behind the write point.
            _grainSize = Math.Clamp((int)(sampleRate * 0.028f), 512, 2048);
            _baseDelay = _grainSize * 1.25f;
        }

        public float Process(float source, float ratio)
        {
            _buffer[_writePosition] = source;
            var windowA = MathF.Sin(MathF.PI * _phaseA);
            var windowB = MathF.Sin(MathF.PI * _phaseB);
            windowA *= windowA;
            windowB *= windowB;
            // Squared-sine windows offset by half a cycle sum to 1, so the division normally
            // changes little; the floor only guards against a zero sum.
            var value = (ReadGrain(_phaseA, ratio) * windowA + ReadGrain(_phaseB, ratio) * windowB) / Math.Max(windowA + windowB, 0.0001f);
            _phaseA = Advance(_phaseA);
            _phaseB = Advance(_phaseB);
            _writePosition = (_writePosition + 1) % _buffer.Length;
            return value;
        }

        private float ReadGrain(float phase, float ratio)
        {
            // Over one grain the delay changes by (ratio - 1) grains, so the read point moves at
            // ratio times the write speed. For example, ratio 1.06 shortens the delay by 0.06
            // grain and raises the pitch. The jump back when the phase wraps falls where that
            // grain's window is zero.
            var delay = _baseDelay - phase * (ratio - 1f) * _grainSize;
            var readPosition = _writePosition - delay;
            while (readPosition < 0f) readPosition += _buffer.Length;
            var first = (int)readPosition % _buffer.Length;
            var second = (first + 1) % _buffer.Length;
            // Linear interpolation between neighbouring samples handles the fractional read
            // position.
            var fraction = readPosition - MathF.Floor(readPosition);
            return _buffer[first] + (_buffer[second] - _buffer[first]) * fraction;
        }

        private float Advance(float phase)
        {
            phase += 1f / _grainSize;
            return phase >= 1f ? phase - 1f : phase;
        }
    }
}
