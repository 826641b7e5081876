/*
 * Reports whether an active capture device exists, naming the first one the Windows enumerator
 * lists, or otherwise giving a not-found message.
 */
using AiVirtualMixer.Core.Models;
using NAudio.CoreAudioApi;

namespace LiveCoachAnchorClient.Platforms;

public static class WindowsAudioDeviceProbe
{
    public static AudioDeviceProbeResult Read()
    {
        using var enumerator = new MMDeviceEnumerator();
        var microphone = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).FirstOrDefault();
        return new AudioDeviceProbeResult(microphone is null
            ? new AudioEndpointStatus(false, "未检测到麦克风")
            : new AudioEndpointStatus(true, microphone.FriendlyName));
    }
}
