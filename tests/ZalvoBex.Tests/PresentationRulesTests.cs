/*
 * Table-driven checks of the reminder presentation rules: which event types expect directions, how
 * directions are normalized, which visual mode and urgency an event resolves to, and which spirit
 * state wins. A second class checks that overlay timing options read from environment variables
 * are clamped or fall back to defaults.
 */
using ZalvoBex.Windows;
using static ZalvoBex.Tests.Reminders;
using Spirit = ZalvoBex.Windows.WarmLightSpiritState;
using State = ZalvoBex.Windows.ProgressiveReminderDisplayState;

namespace ZalvoBex.Tests;

public class PresentationRulesTests
{
    [Theory]
    [InlineData("high_value_question", true)]
    [InlineData(" Gift_Support ", true)]
    [InlineData("audio_failure", false)]
    [InlineData("content_safety_notice", false)]
    [InlineData("", false)]
    public void DirectionsAreExpectedOnlyForCoachingEvents(string eventType, bool expected) =>
        Assert.Equal(expected, ReminderPresentationPolicy.ShouldExpectDirections(eventType));

    [Fact]
    public void NormalizeDirectionsKeepsTheBestKnownOne()
    {
        var directions = new[]
        {
            new ReminderDirectionPayload("Back-To Main", "", "回到主线", "继续聊刚才的话题", 2),
            new ReminderDirectionPayload("unknown", "", "随便", "随便", 1),
            new ReminderDirectionPayload("room", new string('因', 90), "抛给全场", "大家怎么看", 2),
            new ReminderDirectionPayload("one_to_one", "", "点名", null, 1)
        };
        // Only the room entry is expected back, renamed person_to_room and renumbered to rank 1,
        // with its 90-character reason cut to 80 characters plus an ellipsis, 81 in all. The
        // unknown type and the one-to-one entry without example text are not kept.
        var best = Assert.Single(ReminderPresentationPolicy.NormalizeDirections(directions));
        Assert.Equal(("person_to_room", 1, 81), (best.DirectionType, best.Rank, best.Reason.Length));
        Assert.EndsWith("…", best.Reason);
        Assert.Empty(ReminderPresentationPolicy.NormalizeDirections(null));
        // OneToOne comes from the shared Reminders helpers; emptying its example text is expected
        // to make the set incomplete.
        Assert.False(ReminderPresentationPolicy.HasCompleteDirections([OneToOne with { ExampleText = "" }]));
    }

    /// <summary>
    /// pk_gift resolves to relationship rather than pk, so the more specific rule is expected to
    /// match first.
    /// </summary>
    [Theory]
    [InlineData("pk_gift", "relationship", 90)]
    [InlineData("pk_start", "pk", 82)]
    [InlineData("visual_failure", "alert", 100)]
    [InlineData("high_value_question", "focus", 78)]
    [InlineData("", "idle", 0)]
    public void VisualStateFollowsFirstMatchingRule(string eventType, string mode, int urgency)
    {
        var visual = CoachVisualState.Resolve(eventType);
        Assert.Equal((mode, urgency), (visual.VisualMode, visual.Urgency));
    }

    [Fact]
    public void VisualFallbackIsWaitingAndCooldownOnlyForEncouragement()
    {
        // An unmatched event keeps its type and shows as waiting; the encouragement reason turns
        // cooldown on here but not for gift_support.
        var idle = CoachVisualState.Resolve("something_new", "workdurationencouragement");
        Assert.Equal(("something_new", true, true), (idle.EventType, idle.IsWaiting, idle.IsCooldown));
        Assert.False(CoachVisualState.Resolve("gift_support", "WorkDurationEncouragement").IsCooldown);
    }

    /// <summary>
    /// audio_failure gives ErrorOffline even though justReceived is set, while the same room_topic
    /// row gives Receiving, Thinking, Combined, Remind or Idle depending only on the display state
    /// and justReceived.
    /// </summary>
    [Theory]
    [InlineData("audio_failure", "alert", 100, false, "MainVisible", true, "ErrorOffline")]
    [InlineData("gift_support", "relationship", 90, true, "MainVisible", false, "Urgent")]
    [InlineData("pk_start", "pk", 82, false, "MainVisible", false, "Quiet")]
    [InlineData("room_topic", "room", 50, false, "CombinedVisible", true, "Receiving")]
    [InlineData("room_topic", "room", 50, false, "DirectionsPending", false, "Thinking")]
    [InlineData("room_topic", "room", 50, false, "CombinedVisible", false, "Combined")]
    [InlineData("anchor_positive_momentum", "room", 58, false, "MainVisible", false, "Praise")]
    [InlineData("room_topic", "room", 50, false, "MainVisible", false, "Remind")]
    [InlineData("room_topic", "room", 50, false, "Hidden", false, "Idle")]
    public void SpiritFollowsPriority(string eventType, string mode, int urgency, bool cooldown, string state, bool justReceived, string expected) =>
        Assert.Equal(Enum.Parse<Spirit>(expected), WarmLightSpiritPresentation.Resolve(eventType, mode, urgency, cooldown, Enum.Parse<State>(state), justReceived));
}

public class ProgressiveReminderOptionsTests
{
    [Fact]
    public void EnvironmentValuesAreClampedOrFallBack()
    {
        // The three variables are set to an oversized, a zero and a non-numeric value: 50000 is
        // expected to clamp to 22000, 0 to rise to 1, and soon to fall back to the default.
        var names = new[] { "LIVECOACH_OVERLAY_MAIN_VISIBLE_MS", "LIVECOACH_OVERLAY_MAX_QUEUE", "LIVECOACH_OVERLAY_DIRECTION_TIMEOUT_MS" };
        try
        {
            Environment.SetEnvironmentVariable(names[0], "50000");
            Environment.SetEnvironmentVariable(names[1], "0");
            Environment.SetEnvironmentVariable(names[2], "soon");
            var options = ProgressiveReminderOptions.FromEnvironment();
            Assert.Equal((22000, 1), (options.MainVisibleMs, options.MaxQueuedReminders));
            Assert.Equal(ProgressiveReminderOptions.Default.DirectionTimeoutMs, options.DirectionTimeoutMs);
            Assert.Equal(ProgressiveReminderOptions.Default.TerminalCacheSize, options.TerminalCacheSize);
        }
        finally
        {
            // Clearing the variables keeps these values from leaking into other tests in the same
            // process.
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
        }
    }
}
