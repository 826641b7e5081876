/*
 * Start opens a fresh capture and sizes a mono sample array for the requested length; Append,
 * called for each captured buffer, downmixes it into that array under the lock until the array is
 * full, then analyses it and stops. Cancel and Start share the same lock, and Append ignores
 * buffers from any capture that is no longer current.
 */
using System.Runtime.InteropServices;
using AiVirtualMixer.Core;
using AiVirtualMixer.Core.Platforms;
using NAudio.CoreAudioApi;

namespace LiveCoachAnchorClient.Services;

/// <summary>
/// Records a number of seconds of one input as mono (the shared-mode 32-bit float mix format),
/// then runs AudioTrialAnalyzer on it.
/// </summary>
public sealed class AudioTrialRecorder
{
    private readonly object gate = new();
    private WasapiCapture? capture;
    private float[] samples = [];
    private int count;
    private int sampleRate;

    public bool IsRunning => capture is not null;

    /// <summary>
    /// Fraction filled, e.g. 192000 of 384000 samples gives 0.5; it is 0 before any Start.
    /// </summary>
    public double Progress => samples.Length == 0 ? 0 : (double)count / samples.Length;

    public AudioTrialResult? Result { get; private set; }

    public void Start(string inputDeviceId, int seconds)
    {
        Cancel();
        var recorder = new WasapiCapture(WindowsAudioEndpoints.Open(inputDeviceId, DataFlow.Capture));
        var format = recorder.WaveFormat;
        lock (gate)
        {
            Result = null;
            sampleRate = format.SampleRate;
            // Sized at the device rate for the requested seconds, at least one: 8 s at 48000 Hz
            // gives 384000 samples, while 0 or a negative count gives one second.
            samples = new float[sampleRate * Math.Max(seconds, 1)];
            count = 0;
            capture = recorder;
        }
        recorder.DataAvailable += (_, e) => Append(recorder, MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded)), format.Channels);
        // The recorder disposes itself once stopped, whether by Cancel or by a full buffer.
        recorder.RecordingStopped += (_, _) => recorder.Dispose();
        recorder.StartRecording();
    }

    public void Cancel()
    {
        lock (gate)
        {
            capture?.StopRecording();
            capture = null;
        }
    }

    private void Append(WasapiCapture source, ReadOnlySpan<float> interleaved, int channels)
    {
        lock (gate)
        {
            // A late buffer from a cancelled or replaced capture must not write into the new
            // array.
            if (!ReferenceEquals(source, capture)) return;
            for (var frame = 0; frame + channels <= interleaved.Length && count < samples.Length; frame += channels)
            {
                var mono = 0f;
                // Channels are averaged, e.g. a stereo frame of 0.5 and 0.3 becomes 0.4; a
                // trailing partial frame is dropped by the loop condition.
                for (var channel = 0; channel < channels; channel++) mono += interleaved[frame + channel] / channels;
                samples[count++] = mono;
            }
            if (count < samples.Length) return;
            // The result is in place before IsRunning turns false, so a poller never misses it.
            Result = new AudioTrialAnalyzer().Analyze(samples, count, sampleRate);
            capture.StopRecording();
            capture = null;
        }
    }
}
