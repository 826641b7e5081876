/*
 * Produces a room reverb for one channel. Input passes through a pre-delay, a one-pole low cut and
 * high cut, four parallel damped comb filters and two series all-pass filters, and is then blended
 * with the dry signal. All delay lengths, feedback values and filter coefficients are fixed from
 * the settings at construction, so only the mix can change between calls; other setting changes
 * need a new instance.
 */
using System;

namespace AiVirtualMixer.Core;

internal sealed class RoomReverb
{
    private readonly float[] _preDelay;
    private readonly CombFilter[] _combs;
    private readonly AllPassFilter[] _allPasses;
    private readonly float _lowCutCoefficient;
    private readonly float _highCutCoefficient;
    private int _preDelayPosition;
    private float _lowCutState;
    private float _highCutState;

    public RoomReverb(int sampleRate, int channel, AudioSettings settings)
    {
        // At least one sample, so a 0 ms setting still delays by one sample.
        var preDelaySamples = Math.Max(1, (int)(sampleRate * Math.Clamp(settings.ReverbPreDelayMs, 0f, 100f) / 1000f));
        _preDelay = new float[preDelaySamples];

        var roomScale = 0.72f + Math.Clamp(settings.ReverbRoomSize, 0f, 1f) * 0.65f;
        var sampleScale = sampleRate / 44100f;
        var channelOffset = channel * 17;
        // Feedback runs from 0.34 to 0.89. Damping is the pole of a one-pole low-pass in each comb
        // loop: 8000 Hz at 48 kHz gives about 0.35, and higher cut-offs give less damping.
        var feedback = 0.34f + Math.Clamp(settings.ReverbDecay, 0f, 1f) * 0.55f;
        var damping = MathF.Exp(-2f * MathF.PI * Math.Clamp(settings.ReverbHighCutHz, 2000f, 20000f) / sampleRate);

        // Delay lengths scale with the sample rate relative to 44.1 kHz and with room size, plus
        // 17 samples per channel index so that channels don't ring identically. At 48 kHz with
        // room size 0.5, comb 1116 becomes 1269 on channel 0 and 1286 on channel 1.
        int Scale(int baseSamples) => Math.Max(16, (int)(baseSamples * sampleScale * roomScale) + channelOffset);
        _combs =
        [
            new CombFilter(Scale(1116), feedback, damping),
            new CombFilter(Scale(1188), feedback * 0.98f, damping),
            new CombFilter(Scale(1277), feedback * 0.96f, damping),
            new CombFilter(Scale(1356), feedback * 0.94f, damping)
        ];
        _allPasses =
        [
            new AllPassFilter(Scale(225), 0.5f),
            new AllPassFilter(Scale(556), 0.5f)
        ];
        _lowCutCoefficient = 1f - MathF.Exp(-2f * MathF.PI * Math.Clamp(settings.ReverbLowCutHz, 20f, 1200f) / sampleRate);
        _highCutCoefficient = 1f - MathF.Exp(-2f * MathF.PI * Math.Clamp(settings.ReverbHighCutHz, 2000f, 20000f) / sampleRate);
    }

    public float Process(float source, float mix)
    {
        // Reading before writing makes the delay exactly the buffer length.
        var delayed = _preDelay[_preDelayPosition];
        _preDelay[_preDelayPosition] = source;
        _preDelayPosition = (_preDelayPosition + 1) % _preDelay.Length;

        _lowCutState += (delayed - _lowCutState) * _lowCutCoefficient;
        // Subtracting the low-pass state leaves a high-passed signal, and the next line low-passes
        // that, so the combs receive a band-limited input.
        var bandedInput = delayed - _lowCutState;
        _highCutState += (bandedInput - _highCutState) * _highCutCoefficient;

        var wet = 0f;
        foreach (var comb in _combs) wet += comb.Process(_highCutState);
        // Averages the four comb outputs to keep the wet level near the input level.
        wet *= 0.25f;
        foreach (var allPass in _allPasses) wet = allPass.Process(wet);

        // The mix is capped at 0.65 and applied as an equal-power cosine/sine crossfade; at the
        // cap the dry gain is about 0.52 and the wet gain about 0.85. The dry path uses the
        // undelayed source.
        var controlledMix = Math.Clamp(mix, 0f, 0.65f);
        return source * MathF.Cos(controlledMix * MathF.PI * 0.5f) + wet * MathF.Sin(controlledMix * MathF.PI * 0.5f);
    }

    private sealed class CombFilter
    {
        private readonly float[] _buffer;
        private readonly float _feedback;
        private readonly float _damping;
        private int _position;
        private float _damped;

        public CombFilter(int delay, float feedback, float damping)
        {
            _buffer = new float[delay];
            _feedback = feedback;
            _damping = damping;
        }

        public float Process(float input)
        {
            // Returns the delayed sample while writing the input plus the damped, scaled feedback
            // into the same slot.
            var delayed = _buffer[_position];
            _damped = delayed * (1f - _damping) + _damped * _damping;
            _buffer[_position] = input + _damped * _feedback;
            _position = (_position + 1) % _buffer.Length;
            return delayed;
        }
    }

    private sealed class AllPassFilter
    {
        private readonly float[] _buffer;
        private readonly float _feedback;
        private int _position;

        public AllPassFilter(int delay, float feedback)
        {
            _buffer = new float[delay];
            _feedback = feedback;
        }

        public float Process(float input)
        {
            var delayed = _buffer[_position];
            // The output is the delayed sample minus the input, while the buffer stores the input
            // plus the delayed sample times the feedback.
            var output = delayed - input;
            _buffer[_position] = input + delayed * _feedback;
            _position = (_position + 1) % _buffer.Length;
            return output;
        }
    }
}
