/*
 * Immutable description of one audio endpoint, including its direction and state.
 */
namespace AiVirtualMixer.Core;
public sealed record AudioDeviceInfo(string Id, string Name, DeviceDirection Direction, string State, bool IsLikelyVirtualEndpoint);
