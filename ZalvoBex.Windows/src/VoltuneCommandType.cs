/*
 * Kinds of command, from Ping to Shutdown, covering visibility, devices, presets, effects and
 * audio.
 */
namespace ZalvoBex.Windows;

internal enum VoltuneCommandType
{
    /// <summary>
    /// Ping is implicitly 0 and each later member one higher, so reordering shifts values.
    /// </summary>
    Ping,
    Show,
    Hide,
    GetStatus,
    ListDevices,
    ListPresets,
    SelectDevices,
    SetEffects,
    ApplyPreset,
    StartMicrophone,
    StartApplicationAudio,
    StopAudio,
    Shutdown
}
