/*
 * Lists a reminder's display stages, from hidden to main text combined with a direction.
 */
namespace ZalvoBex.Windows;

internal enum ProgressiveReminderDisplayState
{
    Hidden,
    MainVisible,
    DirectionsPending,
    CombinedVisible
}
