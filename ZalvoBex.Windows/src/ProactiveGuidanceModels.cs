/*
 * Turns guidance event names into fixed presentation settings for an on-screen coach: mode,
 * expression, icon, urgency, scope, motion strength, display time and whether the display can be
 * interrupted. Resolve normalizes the name, tries its rules in order and returns the first match,
 * or an idle waiting state. Two further records carry progressive reminder updates, each with a
 * list of ranked direction suggestions.
 */
namespace ZalvoBex.Windows;

/// <summary>
/// Positional record, so two states with equal fields compare equal. Resolve only produces
/// urgencies from 0 to 100 and motion intensities from 0.14 to 1.0.
/// </summary>
internal sealed record CoachVisualState(
    string EventType,
    string VisualMode,
    string Expression,
    string Icon,
    int Urgency,
    string ConversationScope,
    double MotionIntensity,
    int DurationMs,
    bool CanBeInterrupted,
    bool IsWaiting = false,
    bool IsCooldown = false)
{
    public static CoachVisualState Resolve(string? eventType, string? source = null)
    {
        // Trimming and lowercasing let " Audio_Failure " match "audio_failure". The source is only
        // trimmed because its later comparison already ignores case.
        var normalized = (eventType ?? "").Trim().ToLowerInvariant();
        var normalizedSource = (source ?? "").Trim();
        // The rules are checked top to bottom and the first match wins. For example, "pk_gift"
        // contains "gift", so it resolves to the relationship state with urgency 90, not the pk
        // state.
        if (normalized == "audio_failure" || normalized == "visual_failure")
            return Create(normalized, "alert", "serious", "!", 100, "system", 1.0, 16000, false);
        if (normalized == "viewer_attention_boundary")
            return Create(normalized, "relationship", "serious", "•", 95, "one_to_one", 0.72, 22000, false);
        if (normalized == "core_fan_departure")
            return Create(normalized, "relationship", "warm", "↗", 95, "one_to_one", 0.58, 22000, false);
        // These are substring tests, so any name containing "gift" or "support", such as
        // "support_thanks", lands here.
        if (normalized.Contains("gift", StringComparison.Ordinal) || normalized.Contains("support", StringComparison.Ordinal))
            return Create(normalized, "relationship", "happy", "✦", 90, "one_to_one", 0.80, 20000, true);
        // This is a prefix test, so every remaining name starting with "pk" gets the room-wide pk
        // state.
        if (normalized.StartsWith("pk", StringComparison.Ordinal) || normalized == "link_mic_round_gap")
            return Create(normalized, "pk", "happy", "⚡", 82, "room", 0.92, 12000, true);
        if (normalized == "high_potential_viewer_conversation" || normalized == "small_room_emotional_connection")
            return Create(normalized, "relationship", "warm", "♡", 65, "one_to_one", 0.54, 20000, true);
        if (normalized == "small_room_persona_recognition" || normalized == "low_density_audience_opportunity")
            return Create(normalized, "relationship", "happy", "✦", 62, "one_to_one", 0.48, 18000, true);
        if (normalized == "core_audience_circle_active" || normalized == "anchor_positive_momentum")
            return Create(normalized, "room", "happy", "◎", 58, "room", 0.65, 18000, true);
        if (normalized == "high_value_question" || normalized == "content_continuation" || normalized == "persona_evaluation")
            return Create(normalized, "focus", "normal", "•", 78, "one_to_one", 0.46, 18000, true);
        if (normalized == "solo_content_void")
            return Create(normalized, "focus", "normal", "○", 40, "anchor", 0.28, 15000, true);
        if (normalized == "room_topic" || normalized == "room_content")
            return Create(normalized, "room", "normal", "◎", 50, "room", 0.44, 16000, true);
        // Anything unmatched, including empty input, falls back to a waiting idle state with
        // urgency 0 and duration 0. An empty name is reported as "idle", and an unknown one keeps
        // its normalized name.
        // Source matters only here. It sets IsCooldown when it equals WorkDurationEncouragement,
        // ignoring case.
        return Create(string.IsNullOrWhiteSpace(normalized) ? "idle" : normalized, "idle", "normal", "○", 0,
            "anchor", 0.14, 0, true, isWaiting: true,
            normalizedSource.Equals("WorkDurationEncouragement", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Forwards its arguments unchanged, in the same order, to the record constructor.
    /// </summary>
    private static CoachVisualState Create(string eventType, string visualMode, string expression, string icon,
        int urgency, string conversationScope, double motionIntensity, int durationMs, bool canBeInterrupted,
        bool isWaiting = false, bool isCooldown = false) =>
        new(eventType, visualMode, expression, icon, urgency, conversationScope, motionIntensity,
            durationMs, canBeInterrupted, isWaiting, isCooldown);
}

/// <summary>
/// ExampleText is the only nullable field here.
/// </summary>
internal sealed record ReminderDirectionPayload(
    string DirectionType,
    string Reason,
    string ActionText,
    string? ExampleText,
    int Rank);

/// <summary>
/// CreatedAtMs and ExpiresAtMs are millisecond values held as long. Directions is read-only through
/// this interface.
/// </summary>
internal sealed record ProgressiveReminderUpdate(
    string ReminderId,
    string EventId,
    string TargetAudienceId,
    string EventType,
    int Priority,
    long CreatedAtMs,
    long ExpiresAtMs,
    string MainText,
    string CharacterState,
    IReadOnlyList<ReminderDirectionPayload> Directions,
    int Version,
    string Phase,
    bool ExpectsDirections);
