/*
 * Three scale options; an unset value defaults to Chromatic, which is zero.
 */
namespace AiVirtualMixer.Core;

public enum PitchScale
{
    Chromatic,
    Major,
    Minor
}
