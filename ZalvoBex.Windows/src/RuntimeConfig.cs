/*
 * Holds the room and relay fields that a page form carries, plus the environment defaults that
 * fill any blanks.
 */
using ZalvoBex.Windows;

namespace LiveCoachAnchorClient.Services;

public sealed class CoachForm
{
    public string Room { get; set; } = "";
    public string RelayUrl { get; set; } = "";
    public string RelayKey { get; set; } = "";
}

/// <summary>
/// Settings read once from the environment; a saved plan outranks them.
/// </summary>
public sealed class RuntimeConfig(string relayUrl, string relayKey, string room, bool timedReminderEnabled)
{
    public bool TimedReminderEnabled { get; } = timedReminderEnabled;

    /// <summary>
    /// Each variable falls back when unset or blank: to a loopback relay URL, an empty key, and the
    /// room "demo". Timed reminders stay on unless the variable is exactly "0" after trimming.
    /// </summary>
    public static RuntimeConfig FromEnvironment() => new(
        Environment.GetEnvironmentVariable("LIVECOACH_RELAY_URL").TrimOrFallback("http://127.0.0.1:8787"),
        Environment.GetEnvironmentVariable("LIVECOACH_RELAY_KEY").TrimOrFallback(""),
        Environment.GetEnvironmentVariable("LIVECOACH_ROOM").TrimOrFallback("demo"),
        Environment.GetEnvironmentVariable("LIVECOACH_TIMED_REMINDER")?.Trim() != "0");

    public void ApplyTo(CoachForm form)
    {
        var saved = AnchorProfileStore.LoadActiveCoachContext()?.SessionPlan;
        // Precedence for each field runs from the form's own value, to the saved plan's value, to
        // the environment default. For example, a blank room with a saved "r1" becomes "r1".
        form.Room = form.Room.TrimOrFallback(saved?.Room.TrimOrFallback(room) ?? room);
        form.RelayUrl = form.RelayUrl.TrimOrFallback(saved?.RelayUrl.TrimOrFallback(relayUrl) ?? relayUrl);
        form.RelayKey = form.RelayKey.TrimOrFallback(saved?.RelayKey.TrimOrFallback(relayKey) ?? relayKey);
    }

    public string ResolveRelayUrl(string? value) => value.TrimOrFallback(relayUrl);

    public string ResolveRoom(string? value) => value.TrimOrFallback(room);
}
