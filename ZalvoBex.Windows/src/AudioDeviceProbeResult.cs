/*
 * Probe outcome: whether the microphone endpoint was detected, plus detail text.
 */
namespace AiVirtualMixer.Core.Models;

public sealed record AudioEndpointStatus(bool Detected, string Detail);

public sealed record AudioDeviceProbeResult(AudioEndpointStatus Microphone);
