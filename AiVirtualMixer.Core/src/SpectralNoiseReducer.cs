/*
 * Reduces steady background noise in one channel by short-time spectral gain. Samples enter a
 * 512-sample ring, and after every 128 samples ProcessFrame windows the latest 512 and transforms
 * them. It then tracks a per-bin noise power, derives and smooths per-bin gains, and transforms
 * back, overlap-adding into an output ring from which Process returns one sample per call. The
 * output therefore lags the input by 512 samples, and the first frame runs only after 512 inputs.
 */
using System;
using System.Linq;

namespace AiVirtualMixer.Core;

internal sealed class SpectralNoiseReducer
{
    private const int FftSize = 512;
    private const int HopSize = 128;
    private const int OutputRingSize = 2048;

    private readonly float[] _input = new float[FftSize];
    private readonly float[] _real = new float[FftSize];
    private readonly float[] _imaginary = new float[FftSize];
    private readonly float[] _window = new float[FftSize];
    private readonly float[] _noisePower = new float[FftSize / 2 + 1];
    /// <summary>
    /// Applied gains start at unity, so early frames pass through rather than ramping up from
    /// silence.
    /// </summary>
    private readonly float[] _smoothedGain = Enumerable.Repeat(1f, FftSize / 2 + 1).ToArray();
    private readonly float[] _targetGain = new float[FftSize / 2 + 1];
    /// <summary>
    /// Overlap-add accumulator; it has to hold a full frame ahead of the read point.
    /// </summary>
    private readonly float[] _output = new float[OutputRingSize];
    private int _inputPosition;
    private int _outputPosition;
    private int _samplesSinceFrame;
    private long _sampleCount;

    public SpectralNoiseReducer()
    {
        for (var index = 0; index < FftSize; index++)
        {
            // The square root of a Hann window is used for both analysis and synthesis, so their
            // product is a Hann window. Four such windows at a 128-sample hop sum to 2, which the
            // 0.5 in the overlap-add cancels.
            var hann = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * (index + 0.5f) / FftSize);
            _window[index] = MathF.Sqrt(Math.Max(hann, 0f));
        }
    }

    public float Process(float source, float strength, float naturalness, float maxReductionDb)
    {
        // Each slot is read and then zeroed, so it can collect fresh overlap-add contributions
        // when the ring comes around again.
        var value = _output[_outputPosition];
        _output[_outputPosition] = 0f;
        _outputPosition = (_outputPosition + 1) % OutputRingSize;

        _input[_inputPosition] = source;
        _inputPosition = (_inputPosition + 1) % FftSize;
        _sampleCount++;
        _samplesSinceFrame++;

        // The hop counter keeps running before the first frame, so the first frame fires at the
        // 512th sample and then every 128 samples.
        if (_sampleCount >= FftSize && _samplesSinceFrame >= HopSize)
        {
            _samplesSinceFrame = 0;
            ProcessFrame(Math.Clamp(strength, 0f, 1f), Math.Clamp(naturalness, 0f, 1f), Math.Clamp(maxReductionDb, 3f, 36f));
        }

        return value;
    }

    private void ProcessFrame(float strength, float naturalness, float maxReductionDb)
    {
        var frameEnergy = 0f;
        for (var index = 0; index < FftSize; index++)
        {
            // _inputPosition indexes the oldest sample, so the frame is copied in time order.
            var sample = _input[(_inputPosition + index) % FftSize] * _window[index];
            _real[index] = sample;
            _imaginary[index] = 0f;
            frameEnergy += sample * sample;
        }
        frameEnergy /= FftSize;

        Fft(_real, _imaginary, inverse: false);

        var minimumGain = VoiceDspPipeline.DbToLinear(-maxReductionDb);
        var likelySilence = frameEnergy < 0.00002f;
        for (var bin = 0; bin <= FftSize / 2; bin++)
        {
            var power = _real[bin] * _real[bin] + _imaginary[bin] * _imaginary[bin];
            // A bin with no estimate yet, or one still at zero, starts at 8% of its current power.
            if (_noisePower[bin] <= 0f)
            {
                _noisePower[bin] = power * 0.08f;
            }
            else
            {
                // The estimate drops quickly toward quieter bins but rises slowly, and rises
                // faster in near-silent frames, so sustained speech is not learned as noise.
                var learningRate = power < _noisePower[bin] ? 0.12f : likelySilence ? 0.018f : 0.00025f;
                _noisePower[bin] += (power - _noisePower[bin]) * learningRate;
            }

            var noiseAwareGain = _noisePower[bin] / Math.Max(power, 1e-10f);
            // Gain falls as noise dominates the bin. With strength 1 and noise at half the bin
            // power, the gain is 1 - 1.35 * 0.5 = 0.325, floored by the maximum reduction (12 dB
            // gives a floor of about 0.25).
            _targetGain[bin] = Math.Clamp(1f - strength * 1.35f * noiseAwareGain, minimumGain, 1f);
        }

        for (var bin = 0; bin <= FftSize / 2; bin++)
        {
            var previous = _targetGain[Math.Max(0, bin - 1)];
            var next = _targetGain[Math.Min(FftSize / 2, bin + 1)];
            // Naturalness blends up to 35% of the neighbouring bins' average into each gain; edge
            // bins reuse themselves as the missing neighbour.
            var spectralNeighbourhood = _targetGain[bin] * (1f - naturalness * 0.35f) + (previous + next) * 0.5f * naturalness * 0.35f;
            // Gains fall faster than they recover, and more naturalness slows both directions.
            var smoothing = spectralNeighbourhood < _smoothedGain[bin]
                ? 0.18f + (1f - naturalness) * 0.25f
                : 0.05f + (1f - naturalness) * 0.12f;
            _smoothedGain[bin] += (spectralNeighbourhood - _smoothedGain[bin]) * smoothing;

            _real[bin] *= _smoothedGain[bin];
            _imaginary[bin] *= _smoothedGain[bin];
            // Mirrors bins 1..255 as complex conjugates into 257..511 so the inverse transform
            // yields a real signal; bins 0 and 256 are their own mirrors.
            if (bin > 0 && bin < FftSize / 2)
            {
                _real[FftSize - bin] = _real[bin];
                _imaginary[FftSize - bin] = -_imaginary[bin];
            }
        }

        Fft(_real, _imaginary, inverse: true);

        // The frame is added starting at the next sample Process will return.
        var position = _outputPosition;
        for (var index = 0; index < FftSize; index++)
        {
            _output[(position + index) % OutputRingSize] += _real[index] * _window[index] * 0.5f;
        }
    }

    /// <summary>
    /// In-place iterative radix-2 transform, so the length must be a power of two. The inverse
    /// rotates the opposite way and divides by n.
    /// </summary>
    private static void Fft(float[] real, float[] imaginary, bool inverse)
    {
        var n = real.Length;
        // Bit-reversal reordering lets the butterflies run in place.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (real[i], real[j]) = (real[j], real[i]); (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]); }
        }

        for (var length = 2; length <= n; length <<= 1)
        {
            var angle = (inverse ? 2f : -2f) * MathF.PI / length;
            var cosine = MathF.Cos(angle);
            var sine = MathF.Sin(angle);
            for (var offset = 0; offset < n; offset += length)
            {
                float twiddleReal = 1f, twiddleImaginary = 0f;
                for (var index = 0; index < length / 2; index++)
                {
                    var first = offset + index;
                    var second = first + length / 2;
                    var multiplyReal = real[second] * twiddleReal - imaginary[second] * twiddleImaginary;
                    var multiplyImaginary = real[second] * twiddleImaginary + imaginary[second] * twiddleReal;
                    real[second] = real[first] - multiplyReal;
                    imaginary[second] = imaginary[first] - multiplyImaginary;
                    real[first] += multiplyReal;
                    imaginary[first] += multiplyImaginary;
                    // Rotates the twiddle factor by one step rather than calling sine and cosine
                    // for every butterfly.
                    var nextReal = twiddleReal * cosine - twiddleImaginary * sine;
                    twiddleImaginary = twiddleReal * sine + twiddleImaginary * cosine;
                    twiddleReal = nextReal;
                }
            }
        }

        if (!inverse) return;
        for (var index = 0; index < n; index++)
        {
            real[index] /= n;
            imaginary[index] /= n;
        }
    }
}
