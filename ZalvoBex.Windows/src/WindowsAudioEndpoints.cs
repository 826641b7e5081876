/*
 * Lists Windows audio endpoints with their direction, state and a virtual-device guess, and opens
 * a single endpoint either by id or as the default for a flow.
 */
using NAudio.CoreAudioApi;

namespace AiVirtualMixer.Core.Platforms;

public static class WindowsAudioEndpoints
{
    /// <summary>
    /// These are case-insensitive substrings of a friendly name that mark a device as virtual.
    /// </summary>
    private static readonly string[] VirtualMarkers = ["Virtual", "CABLE", "VB-Audio"];

    public static IReadOnlyList<AudioDeviceInfo> List()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Disabled and unplugged devices are listed too, with their state as text, and any device
        // that is not a capture device counts as output.
        return enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged)
            .Select(device => new AudioDeviceInfo(
                device.ID,
                device.FriendlyName,
                device.DataFlow == DataFlow.Capture ? DeviceDirection.Input : DeviceDirection.Output,
                device.State.ToString(),
                VirtualMarkers.Any(marker => device.FriendlyName.Contains(marker, StringComparison.OrdinalIgnoreCase))))
            .ToArray();
    }

    /// <summary>
    /// A blank id opens the default device of that flow.
    /// </summary>
    internal static MMDevice Open(string id, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        // The Console role picks the default device for the given flow.
        return string.IsNullOrWhiteSpace(id) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Console) : enumerator.GetDevice(id);
    }
}
