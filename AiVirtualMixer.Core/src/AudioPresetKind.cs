/*
 * Six preset kinds; an unset value defaults to Original, which is zero.
 */
namespace AiVirtualMixer.Core;

public enum AudioPresetKind
{
    Original,
    ChatClear,
    LiveWarm,
    SingingNatural,
    HighEnergy,
    NoiseReductionOnly
}
