namespace ZalvoBex.Windows;

using AiVirtualMixer.Contract.LocalCoach;

internal sealed record ProgressiveReminderOptions(int MainVisibleMs, int DirectionTimeoutMs, int CombinedVisibleMs,
    int MaxTotalVisibleMs, int MaxQueuedReminders, int TerminalCacheSize)
{
    /// <summary>
    /// Each default lies inside the range that FromEnvironment clamps its variable to.
    /// </summary>
    public static ProgressiveReminderOptions Default { get; } = new(12000, 10500, 9000, 20000, 8, 128);
    public static ProgressiveReminderOptions FromEnvironment()
    {
        return new ProgressiveReminderOptions(
            ReadInt("LIVECOACH_OVERLAY_MAIN_VISIBLE_MS", Default.MainVisibleMs, 4500, 22000),
            ReadInt("LIVECOACH_OVERLAY_DIRECTION_TIMEOUT_MS", Default.DirectionTimeoutMs, 1500, 15000),
            ReadInt("LIVECOACH_OVERLAY_COMBINED_VISIBLE_MS", Default.CombinedVisibleMs, 6000, 18000),
            ReadInt("LIVECOACH_OVERLAY_MAX_TOTAL_VISIBLE_MS", Default.MaxTotalVisibleMs, 10000, 30000),
            ReadInt("LIVECOACH_OVERLAY_MAX_QUEUE", Default.MaxQueuedReminders, 1, 16),
            ReadInt("LIVECOACH_OVERLAY_TERMINAL_CACHE", Default.TerminalCacheSize, 32, 512));
    }
    /// <summary>
    /// Unset or non-numeric variables return the fallback unchanged. Parsed values are clamped, so
    /// "50000" for main visible becomes 22000 and "0" for the queue becomes 1.
    /// </summary>
    private static int ReadInt(string name, int fallback, int minimum, int maximum)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? Math.Clamp(value, minimum, maximum) : fallback;
}

internal sealed record ProgressiveReminderSnapshot(ProgressiveReminderUpdate Update, ProgressiveReminderDisplayState State,
    long ShownAtMs, long VisibleUntilMs, long DirectionDeadlineMs, bool DirectionWindowClosed);

internal enum ProgressiveReminderTransitionKind
{
    Rendered,
    DirectionRevealed,
    Merged,
    Queued,
    Completed,
    Ignored
}

internal sealed record ProgressiveReminderTransition(ProgressiveReminderTransitionKind Kind, ProgressiveReminderSnapshot? Current,
    string Reason, bool PlayPrimaryAnimation, bool PlayDirectionMotion)
{
    /// <summary>
    /// Ignored transitions never play either animation, and Current is null unless a snapshot is
    /// passed.
    /// </summary>
    public static ProgressiveReminderTransition Ignore(string reason, ProgressiveReminderSnapshot? current = null)
        => new(ProgressiveReminderTransitionKind.Ignored, current, reason, false, false);
}
