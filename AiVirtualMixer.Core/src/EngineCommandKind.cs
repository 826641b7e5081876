/*
 * Eight command kinds; an unset value defaults to Ping, which is zero.
 */
namespace AiVirtualMixer.Core;

public enum EngineCommandKind
{
    Ping,
    ListDevices,
    Start,
    Stop,
    SetBypass,
    UpdateSettings,
    StartTrial,
    Shutdown
}
