/*
 * Shows one reminder at a time, keeps waiting reminders in a priority queue, and lets a reminder
 * that expects directions show its main text first and reveal the directions later. Accept handles
 * each incoming update and renders, queues, merges or ignores it. Tick, driven by the current
 * time, ends the direction wait and the visible period, and starts the next queued reminder once
 * nothing is shown. Both share Current, the queue and a bounded record of finished reminder ids,
 * so repeats of a finished reminder are ignored.
 */
namespace ZalvoBex.Windows;

using AiVirtualMixer.Contract.LocalCoach;

internal sealed record ProgressiveReminderOptions(int MainVisibleMs, int DirectionTimeoutMs, int CombinedVisibleMs,
    int MaxTotalVisibleMs, int MaxQueuedReminders, int TerminalCacheSize)
{
    /// <summary>
    /// Each default lies inside the range that FromEnvironment clamps its variable to.
    /// </summary>
    public static ProgressiveReminderOptions Default { get; } = new(12000, 10500, 9000, 20000, 8, 128);
    /// <summary>
    /// Each variable is read and clamped on its own, so one bad value falls back to its default
    /// without affecting the others.
    /// </summary>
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

/// <summary>
/// DirectionDeadlineMs is 0 unless the snapshot was rendered in DirectionsPending.
/// </summary>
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

/// <summary>
/// Only Rendered sets PlayPrimaryAnimation, and only DirectionRevealed sets PlayDirectionMotion.
/// </summary>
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

internal sealed class ProgressiveReminderController(ProgressiveReminderOptions options)
{
    /// <summary>
    /// Kept in descending priority order and trimmed to MaxQueuedReminders after every insert.
    /// </summary>
    private readonly List<ProgressiveReminderUpdate> queue = [];
    /// <summary>
    /// Holds finished ids in completion order so the oldest can be evicted from terminalIds.
    /// </summary>
    private readonly Queue<string> terminalOrder = new();
    private readonly HashSet<string> terminalIds = new(StringComparer.Ordinal);

    public ProgressiveReminderSnapshot? Current { get; private set; }

    public ProgressiveReminderTransition Accept(ProgressiveReminderUpdate update, long nowMs)
    {
        // An ExpiresAtMs of 0 or less means the update never expires.
        if (update.ExpiresAtMs > 0 && update.ExpiresAtMs <= nowMs) return ProgressiveReminderTransition.Ignore("expired", Current);
        if (terminalIds.Contains(update.ReminderId)) return ProgressiveReminderTransition.Ignore("completed", Current);
        if (Current is null) return Render(update, nowMs);
        if (Current.Update.ReminderId != update.ReminderId)
        {
            // A queued entry with the same id is replaced by this update, whatever its version.
            queue.RemoveAll(item => item.ReminderId == update.ReminderId);
            queue.Add(update);
            // Stable sort: among equal priorities the earlier arrival stays first.
            var ordered = queue.OrderByDescending(item => item.Priority).Take(options.MaxQueuedReminders).ToList();
            queue.Clear();
            queue.AddRange(ordered);
            // A new update that ranks last in a full queue is dropped. One that outranks others
            // silently pushes the lowest queued entry out instead.
            return queue.Contains(update)
                ? new(ProgressiveReminderTransitionKind.Queued, Current, "queued", false, false)
                : ProgressiveReminderTransition.Ignore("queue_full", Current);
        }
        // Versions for the shown reminder must strictly increase.
        if (update.Version <= Current.Update.Version) return ProgressiveReminderTransition.Ignore("stale_version", Current);
        // Only a pending reminder upgrades. After it becomes combined or times out, later versions
        // just merge and keep the state and timings.
        if (Current.State == ProgressiveReminderDisplayState.DirectionsPending && ReminderPresentationPolicy.HasCompleteDirections(update.Directions))
        {
            Current = Current with
            {
                Update = update,
                State = ProgressiveReminderDisplayState.CombinedVisible,
                VisibleUntilMs = Cap(Current.ShownAtMs, nowMs + options.CombinedVisibleMs)
            };
            return new(ProgressiveReminderTransitionKind.DirectionRevealed, Current, "directions_complete", false, true);
        }
        Current = Current with { Update = update };
        return new(ProgressiveReminderTransitionKind.Merged, Current, "newer_version", false, false);
    }

    public ProgressiveReminderTransition Tick(long nowMs)
    {
        if (Current is null)
        {
            // Expired queued entries are pruned only while idle.
            queue.RemoveAll(item => item.ExpiresAtMs > 0 && item.ExpiresAtMs <= nowMs);
            if (queue.Count == 0) return ProgressiveReminderTransition.Ignore("idle");
            // The head of the queue is the highest-priority entry.
            var next = queue[0];
            queue.RemoveAt(0);
            return Render(next, nowMs);
        }
        if (Current.State == ProgressiveReminderDisplayState.DirectionsPending && nowMs >= Current.DirectionDeadlineMs)
        {
            // VisibleUntilMs is kept. With defaults the deadline falls at 10500 and the main text
            // stays until 12000.
            Current = Current with { State = ProgressiveReminderDisplayState.MainVisible, DirectionWindowClosed = true };
            return new(ProgressiveReminderTransitionKind.Merged, Current, "direction_timeout", false, false);
        }
        if (nowMs < Current.VisibleUntilMs) return ProgressiveReminderTransition.Ignore("visible", Current);
        var finished = Current;
        Current = null;
        // Recording the id makes later updates for this reminder return "completed".
        terminalIds.Add(finished.Update.ReminderId);
        terminalOrder.Enqueue(finished.Update.ReminderId);
        while (terminalOrder.Count > options.TerminalCacheSize) terminalIds.Remove(terminalOrder.Dequeue());
        // The caller gets a Hidden copy while Current is already null.
        return new(ProgressiveReminderTransitionKind.Completed, finished with { State = ProgressiveReminderDisplayState.Hidden }, "visible_time_over", false, false);
    }

    /// <summary>
    /// Directions are normalized here, and ExpectsDirections depends only on the event type.
    /// </summary>
    public static ProgressiveReminderUpdate ToUpdate(LocalCoachReminder reminder) => new(
        reminder.ReminderId, reminder.EventId, reminder.TargetAudienceId, reminder.EventType, reminder.Priority,
        reminder.CreatedAtMs, reminder.ExpiresAtMs, reminder.MainText, reminder.CharacterState,
        ReminderPresentationPolicy.NormalizeDirections(reminder.Directions.Select(item =>
            new ReminderDirectionPayload(item.DirectionType, item.Reason, item.ActionText, item.ExampleText, item.Rank))),
        reminder.Version, reminder.Phase, ReminderPresentationPolicy.ShouldExpectDirections(reminder.EventType));

    private ProgressiveReminderTransition Render(ProgressiveReminderUpdate update, long nowMs)
    {
        var complete = ReminderPresentationPolicy.HasCompleteDirections(update.Directions);
        var state = complete
            ? ProgressiveReminderDisplayState.CombinedVisible
            : update.ExpectsDirections ? ProgressiveReminderDisplayState.DirectionsPending : ProgressiveReminderDisplayState.MainVisible;
        // With defaults a combined reminder lasts 9000 and any other state 12000. The cap at 20000
        // only matters for larger configured values.
        var visibleMs = state == ProgressiveReminderDisplayState.CombinedVisible ? options.CombinedVisibleMs : options.MainVisibleMs;
        // The direction deadline is relative to render time. Other states store 0.
        var deadline = state == ProgressiveReminderDisplayState.DirectionsPending ? nowMs + options.DirectionTimeoutMs : 0;
        Current = new ProgressiveReminderSnapshot(update, state, nowMs, Cap(nowMs, nowMs + visibleMs), deadline, false);
        return new(ProgressiveReminderTransitionKind.Rendered, Current, "rendered", true, false);
    }

    /// <summary>
    /// Returns the earlier of the requested end and ShownAtMs plus MaxTotalVisibleMs.
    /// </summary>
    private long Cap(long shownAtMs, long untilMs) => Math.Min(untilMs, shownAtMs + options.MaxTotalVisibleMs);
}
