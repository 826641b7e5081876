/*
 * Names the spirit states that the overlay shows as text beside its icon.
 */
namespace ZalvoBex.Windows;

internal enum WarmLightSpiritState
{
    Idle,
    Remind,
    Thinking,
    Combined,
    Receiving,
    Praise,
    Quiet,
    Urgent,
    ErrorOffline
}
