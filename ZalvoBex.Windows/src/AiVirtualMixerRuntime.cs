/*
 * Live voice chain: Start opens a WASAPI capture on the input device, builds a VoiceDspPipeline
 * for the capture's own sample rate and channel count, and opens one shared-mode WasapiOut per
 * distinct output device, each fed by its own BufferedWaveProvider. Every captured buffer goes
 * through OnCaptured, which runs it through the pipeline unless Bypass is on and then copies the
 * same bytes into every output queue. Apply chooses between a full restart and an in-place
 * pipeline update, and a separate AudioTrialRecorder handles timed trial recordings.
 */
using System.Runtime.InteropServices;
using AiVirtualMixer.Core;
using AiVirtualMixer.Core.Platforms;
using LiveCoachAnchorClient.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AiVirtualMixer.Runtime;

/// <summary>
/// Captures the input device over WASAPI, runs each buffer through VoiceDspPipeline (skipped while
/// Bypass) and plays the result to the virtual and monitor outputs that are set.
/// </summary>
public sealed class AiVirtualMixerRuntime(AudioSettings settings) : IDisposable
{
    private readonly AudioTrialRecorder trial = new();
    private readonly List<WasapiOut> outputs = [];
    private readonly List<BufferedWaveProvider> buffers = [];
    private WasapiCapture? capture;
    private VoiceDspPipeline? pipeline;
    private WaveFormat? format;

    public AudioSettings Settings { get; private set; } = settings;

    public bool Running => capture is not null;

    public DspProcessMetrics Metrics { get; private set; }

    public async Task<object> GetStateAsync()
    {
        // Device enumeration runs on the thread pool so the awaiting caller is not blocked.
        var devices = await Task.Run(WindowsAudioEndpoints.List);
        return new { running = Running, settings = Settings, devices, metrics = Metrics, trial = trial.Result };
    }

    public void Start()
    {
        if (Running) return;
        var recorder = new WasapiCapture(WindowsAudioEndpoints.Open(Settings.InputDeviceId, DataFlow.Capture), true, Settings.BufferMilliseconds);
        var captureFormat = recorder.WaveFormat;
        format = captureFormat;
        pipeline = new VoiceDspPipeline(Settings, captureFormat.SampleRate, captureFormat.Channels);
        // Blank ids are skipped, and Distinct collapses virtual and monitor into one output when
        // both name the same device.
        foreach (var id in new[] { Settings.VirtualOutputDeviceId, Settings.MonitorOutputDeviceId }.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct())
        {
            // Each output has a 500 ms queue that drops incoming audio when full instead of
            // growing.
            var buffer = new BufferedWaveProvider(captureFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromMilliseconds(500) };
            // Latency is the buffer setting but never below 20 ms, e.g. 10 becomes 20.
            var output = new WasapiOut(WindowsAudioEndpoints.Open(id, DataFlow.Render), AudioClientShareMode.Shared, true, Math.Max(Settings.BufferMilliseconds, 20));
            output.Init(buffer);
            output.Play();
            buffers.Add(buffer);
            outputs.Add(output);
        }
        // The handler is attached before StartRecording so the first buffer is not missed.
        recorder.DataAvailable += (_, e) => OnCaptured(e.Buffer, e.BytesRecorded, captureFormat.Channels);
        capture = recorder;
        recorder.StartRecording();
    }

    public void Stop()
    {
        capture?.StopRecording();
        capture?.Dispose();
        capture = null;
        outputs.ForEach(output => output.Dispose());
        outputs.Clear();
        buffers.Clear();
    }

    /// <summary>
    /// New devices or buffer size restart a running capture; other settings swap in place.
    /// </summary>
    public void Apply(AudioSettings next)
    {
        // Tuple comparison: any change to the three device ids or the buffer size while running
        // forces a restart; a stopped mixer is never restarted here.
        var restart = Running && (next.InputDeviceId, next.VirtualOutputDeviceId, next.MonitorOutputDeviceId, next.BufferMilliseconds)
            != (Settings.InputDeviceId, Settings.VirtualOutputDeviceId, Settings.MonitorOutputDeviceId, Settings.BufferMilliseconds);
        // Settings is replaced before Stop and Start so that Start opens the new devices.
        Settings = next;
        if (restart)
        {
            Stop();
            Start();
        }
        else if (format is not null)
        {
            pipeline?.Update(next, format.SampleRate, format.Channels);
        }
    }

    public void StartTrial(int seconds) => trial.Start(Settings.InputDeviceId, seconds);

    public void Dispose()
    {
        trial.Cancel();
        Stop();
    }

    private void OnCaptured(byte[] buffer, int bytes, int channels)
    {
        if (!Settings.Bypass && pipeline is not null)
        {
            // The float span views the same bytes as buffer, so whatever Process writes into it is
            // what the outputs receive below.
            Metrics = pipeline.Process(MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, bytes)), channels);
        }
        foreach (var output in buffers) output.AddSamples(buffer, 0, bytes);
    }
}
