/*
 * Maps an event type, a visual mode, an urgency score, a cooldown flag and a reminder display
 * state to one warm-light spirit state, testing the rules in a fixed priority order where the
 * first match wins.
 */
using System;

namespace ZalvoBex.Windows;

internal static class WarmLightSpiritPresentation
{
    public static WarmLightSpiritState Resolve(string eventType, string visualMode, int urgency, bool isCooldown, ProgressiveReminderDisplayState reminderState, bool justReceived = false)
    {
        // Null becomes empty, and case and surrounding spaces are ignored, so " Alert " matches
        // "alert".
        var normalizedEvent = (eventType ?? "").Trim().ToLowerInvariant();
        var normalizedMode = (visualMode ?? "").Trim().ToLowerInvariant();
        if (normalizedEvent == "audio_failure" || normalizedEvent == "visual_failure" || normalizedMode == "alert")
        {
            return WarmLightSpiritState.ErrorOffline;
        }
        // Urgency 90 or more outranks cooldown, so urgency 95 during cooldown still yields Urgent.
        if (urgency >= 90)
        {
            return WarmLightSpiritState.Urgent;
        }
        if (isCooldown || normalizedMode == "pk")
        {
            return WarmLightSpiritState.Quiet;
        }
        if (justReceived)
        {
            return WarmLightSpiritState.Receiving;
        }
        if (reminderState == ProgressiveReminderDisplayState.DirectionsPending)
        {
            return WarmLightSpiritState.Thinking;
        }
        if (reminderState == ProgressiveReminderDisplayState.CombinedVisible)
        {
            return WarmLightSpiritState.Combined;
        }
        if (normalizedEvent == "anchor_positive_momentum" || normalizedEvent == "core_audience_circle_active")
        {
            return WarmLightSpiritState.Praise;
        }
        // Any reminder state other than MainVisible falls back to Idle.
        return reminderState == ProgressiveReminderDisplayState.MainVisible
            ? WarmLightSpiritState.Remind
            : WarmLightSpiritState.Idle;
    }
}
