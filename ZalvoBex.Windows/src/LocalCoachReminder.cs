/*
 * Relay reminder contract: identity and audience ids, priority, creation and expiry times, main
 * text, character state and suggested directions.
 */
namespace AiVirtualMixer.Contract.LocalCoach;

/// <summary>
/// The relay's reminder as it comes over the wire; read with snake_case names.
/// </summary>
public sealed record LocalCoachReminder
{
    public string ReminderId { get; init; } = "";
    public string EventId { get; init; } = "";
    public string TargetAudienceId { get; init; } = "";
    public string EventType { get; init; } = "";
    public int Priority { get; init; }
    public long CreatedAtMs { get; init; }
    public long ExpiresAtMs { get; init; }
    public string MainText { get; init; } = "";
    public string CharacterState { get; init; } = "";
    /// <summary>
    /// An absent list stays empty rather than null.
    /// </summary>
    public IReadOnlyList<LocalCoachReminderDirection> Directions { get; init; } = [];
    public int Version { get; init; }
    public string Phase { get; init; } = "";
}

/// <summary>
/// One suggested action with its reason, action text and optional example.
/// </summary>
public sealed record LocalCoachReminderDirection(string DirectionType, string Reason, string ActionText, string? ExampleText, int Rank);
