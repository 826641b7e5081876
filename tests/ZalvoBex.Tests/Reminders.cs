/*
 * Builds test reminder updates with fixed event type and id-derived event id and text, so each
 * test changes only id, version, priority, expiry, direction expectation and directions.
 */
using ZalvoBex.Windows;

namespace ZalvoBex.Tests;

internal static class Reminders
{
    public static readonly ReminderDirectionPayload OneToOne = new("one_to_one", "观众在提问", "点名回答", "@小美 这个问题问得好", 1);

    public static ProgressiveReminderUpdate Make(string id, int version = 1, int priority = 50, bool expectsDirections = false,
        long expiresAtMs = 0, params ReminderDirectionPayload[] directions) =>
        new(id, $"event-{id}", "", "high_value_question", priority, 0, expiresAtMs, $"提醒 {id}", "", directions, version, "main", expectsDirections);
}
