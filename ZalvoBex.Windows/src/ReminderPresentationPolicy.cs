/*
 * Decides whether a reminder event should offer direction suggestions, and reduces incoming
 * direction payloads to at most one display-ready entry. NormalizeDirections maps type aliases,
 * shortens text fields and drops unknown or incomplete entries. It keeps the best-ranked entry for
 * each type and returns only the top one. HasCompleteDirections reuses it as a yes/no check.
 */
namespace ZalvoBex.Windows;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class ReminderPresentationPolicy
{
    private static readonly HashSet<string> DirectionTypes = new(StringComparer.Ordinal)
    {
        "one_to_one", "person_to_room", "return_to_main"
    };

    public static bool ShouldExpectDirections(string eventType)
    {
        var normalized = (eventType ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        if (normalized is "audio_failure" or "visual_failure" or "viewer_attention_boundary") return false;
        // Any type containing one of these words, such as "safety_check", gets no directions.
        // Every other non-blank type does.
        if (normalized.Contains("violation", StringComparison.Ordinal) ||
            normalized.Contains("safety", StringComparison.Ordinal) ||
            normalized.Contains("technical", StringComparison.Ordinal) ||
            normalized.Contains("boundary", StringComparison.Ordinal))
        {
            return false;
        }
        return true;
    }

    public static IReadOnlyList<ReminderDirectionPayload> NormalizeDirections(
        IEnumerable<ReminderDirectionPayload>? directions)
    {
        if (directions is null) return Array.Empty<ReminderDirectionPayload>();
        // Types are normalized before the set check, so an alias like "room" passes. Ranks are
        // clamped, so 7 becomes 3. Within a type, the lowest rank wins, and ties keep the earliest
        // input item.
        var deduplicated = directions
            .Select(item => new ReminderDirectionPayload(
                NormalizeDirectionType(item.DirectionType),
                Trim(item.Reason, 80),
                Trim(item.ActionText, 32),
                Trim(item.ExampleText, 46),
                Math.Clamp(item.Rank, 1, 3)))
            .Where(item => DirectionTypes.Contains(item.DirectionType) &&
                           !string.IsNullOrWhiteSpace(item.ActionText) &&
                           !string.IsNullOrWhiteSpace(item.ExampleText))
            .GroupBy(item => item.DirectionType, StringComparer.Ordinal)
            .Select(group => group.OrderBy(item => item.Rank).First())
            .ToArray();
        var count = deduplicated.Length;
        // No usable entry yields an empty list.
        if (count is < 1 or > 3) return Array.Empty<ReminderDirectionPayload>();
        // Equal ranks fall back to the one_to_one, person_to_room, return_to_main order. The
        // single survivor is renumbered to rank 1.
        return deduplicated
            .OrderBy(item => item.Rank)
            .ThenBy(item => DirectionOrder(item.DirectionType))
            .Take(1)
            .Select((item, index) => item with { Rank = index + 1 })
            .ToArray();
    }

    public static bool HasCompleteDirections(IEnumerable<ReminderDirectionPayload>? directions)
    {
        return NormalizeDirections(directions).Count > 0;
    }

    private static string NormalizeDirectionType(string? value)
    {
        // "Back-to Main" becomes "back_to_main" and then maps to "return_to_main". Unmatched
        // values pass through and are later dropped by the set check.
        var normalized = (value ?? "")
            .Trim()
            .ToLowerInvariant()
            .Replace('-', '_')
            .Replace(' ', '_');
        return normalized switch
        {
            "one_to_one" or "single_relationship" or "relationship" => "one_to_one",
            "person_to_room" or "personal_to_room" or "room" => "person_to_room",
            "back_to_main" or "return_to_main" or "light_response" => "return_to_main",
            _ => normalized
        };
    }

    private static int DirectionOrder(string type)
    {
        return type switch
        {
            "one_to_one" => 0,
            "person_to_room" => 1,
            _ => 2
        };
    }

    private static string Trim(string? value, int maximum)
    {
        // Line breaks become spaces, and null becomes empty.
        var normalized = (value ?? "").ReplaceLineEndings(" ").Trim();
        if (normalized.Length <= maximum) return normalized;
        // A 100-character reason keeps 80 characters, loses trailing spaces and gains an ellipsis,
        // so it is at most 81 long.
        return normalized[..maximum].TrimEnd() + "…";
    }
}
