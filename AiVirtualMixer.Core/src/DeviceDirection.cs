/*
 * Two-value enum; an unset value defaults to Input, which is zero.
 */
namespace AiVirtualMixer.Core;

public enum DeviceDirection
{
    Input,
    Output
}
