/*
 * Checks how ProgressiveReminderController turns reminder updates and clock ticks into
 * transitions: first render, direction reveal, merge, queueing, completion and ignoring. Every
 * test drives the controller with explicit millisecond timestamps instead of a real clock, so each
 * expected deadline is plain arithmetic on the options below. Each test builds its updates with
 * the Reminders helper. The last test covers the static ToUpdate mapping from the wire reminder
 * type.
 */
using System.Text.Json;
using AiVirtualMixer.Contract.LocalCoach;
using ZalvoBex.Windows;
using static ZalvoBex.Tests.Reminders;
using Kind = ZalvoBex.Windows.ProgressiveReminderTransitionKind;
using State = ZalvoBex.Windows.ProgressiveReminderDisplayState;

namespace ZalvoBex.Tests;

public class ProgressiveReminderControllerTests
{
    /// <summary>
    /// The assertions expect 12000 ms for main text alone, a direction deadline 10500 ms after
    /// showing, 9000 ms for combined text, a 20000 ms total cap, two queued reminders and a 32-id
    /// terminal cache.
    /// </summary>
    private static readonly ProgressiveReminderOptions Options = new(12000, 10500, 9000, 20000, 2, 32);

    /// <summary>
    /// A fresh controller per call keeps each case from seeing another's queue or terminal cache.
    /// </summary>
    private static ProgressiveReminderController Controller() => new(Options);

    [Fact]
    public void RenderPicksStateFromDirections()
    {
        // Main text alone is visible until 1000 + 12000 = 13000 and has no direction deadline,
        // shown as 0.
        var plain = Controller().Accept(Make("a"), 1000);
        Assert.Equal((Kind.Rendered, State.MainVisible, 13000L, 0L), (plain.Kind, plain.Current!.State, plain.Current.VisibleUntilMs, plain.Current.DirectionDeadlineMs));
        Assert.True(plain.PlayPrimaryAnimation);

        // Expecting directions without having them waits until 1000 + 10500 = 11500.
        var pending = Controller().Accept(Make("b", expectsDirections: true), 1000).Current!;
        Assert.Equal((State.DirectionsPending, 11500L), (pending.State, pending.DirectionDeadlineMs));

        // Directions already present skip the wait and show at once for 1000 + 9000 = 10000.
        var combined = Controller().Accept(Make("c", expectsDirections: true, directions: OneToOne), 1000).Current!;
        Assert.Equal((State.CombinedVisible, 10000L), (combined.State, combined.VisibleUntilMs));
    }

    [Fact]
    public void CompleteDirectionsRevealWhilePending()
    {
        var controller = Controller();
        controller.Accept(Make("a", expectsDirections: true), 0);
        // A direction whose action text is only whitespace does not count as complete, so the
        // reminder stays pending and the update is only merged.
        var incomplete = controller.Accept(Make("a", 2, expectsDirections: true, directions: OneToOne with { ActionText = " " }), 1000);
        Assert.Equal((Kind.Merged, State.DirectionsPending), (incomplete.Kind, incomplete.Current!.State));

        // No Tick runs before 15000, so the 10500 deadline has not closed the window and the
        // reveal still happens.
        var revealed = controller.Accept(Make("a", 3, expectsDirections: true, directions: OneToOne), 15000);
        Assert.Equal((Kind.DirectionRevealed, State.CombinedVisible), (revealed.Kind, revealed.Current!.State));
        Assert.True(revealed.PlayDirectionMotion);
        // 15000 + 9000 would pass the 20000 total cap from the first showing.
        Assert.Equal(20000, revealed.Current.VisibleUntilMs);
    }

    [Fact]
    public void StaleExpiredAndCompletedAreIgnored()
    {
        var controller = Controller();
        // Expiry at exactly the current time already counts as expired.
        Assert.Equal(Kind.Ignored, controller.Accept(Make("old", expiresAtMs: 500), 500).Kind);
        controller.Accept(Make("a", 2), 0);
        // Repeating version 2 for the same id is treated as stale, not as a new update.
        var stale = controller.Accept(Make("a", 2), 10);
        Assert.Equal((Kind.Ignored, "stale_version"), (stale.Kind, stale.Reason));
        // The reminder shown at 0 ends at 0 + 12000.
        Assert.Equal(Kind.Completed, controller.Tick(12000).Kind);
        Assert.Null(controller.Current);
        // Once completed, an id stays refused even with a newer version.
        Assert.Equal((Kind.Ignored, "completed"), (controller.Accept(Make("a", 3), 12001).Kind, controller.Accept(Make("a", 3), 12001).Reason));
    }

    [Fact]
    public void TerminalCacheForgetsOldestIds()
    {
        var controller = Controller();
        // The loop runs TerminalCacheSize + 1 = 33 reminders, 20000 ms apart, each completed
        // before the next arrives, so the cache overflows by one.
        for (var index = 0; index <= Options.TerminalCacheSize; index++)
        {
            var now = index * 20000L;
            controller.Accept(Make($"r{index}"), now);
            controller.Tick(now + 12000);
        }
        // r0 was pushed out as the oldest entry, so its id is accepted again.
        Assert.Equal(Kind.Rendered, controller.Accept(Make("r0"), 10_000_000).Kind);
        // The newest completed id is still remembered and refused.
        Assert.Equal(Kind.Ignored, controller.Accept(Make($"r{Options.TerminalCacheSize}", 2), 10_000_000).Kind);
    }

    [Fact]
    public void OthersQueueByPriorityUpToLimitThenRenderInTurn()
    {
        var controller = Controller();
        controller.Accept(Make("showing"), 0);
        Assert.Equal(Kind.Queued, controller.Accept(Make("low", priority: 10), 1).Kind);
        Assert.Equal(Kind.Queued, controller.Accept(Make("high", priority: 90), 2).Kind);
        // The queue already holds two, so the third is refused while the shown reminder stays
        // current.
        var full = controller.Accept(Make("lowest", priority: 5), 3);
        Assert.Equal((Kind.Ignored, "queue_full"), (full.Kind, full.Reason));
        Assert.Equal("showing", full.Current!.Update.ReminderId);

        Assert.Equal(Kind.Completed, controller.Tick(12000).Kind);
        // The tick after completion promotes the higher-priority waiting reminder, not the one
        // queued first.
        var next = controller.Tick(12001);
        Assert.Equal((Kind.Rendered, "high"), (next.Kind, next.Current!.Update.ReminderId));
    }

    [Fact]
    public void DirectionDeadlineFallsBackToMainText()
    {
        var controller = Controller();
        controller.Accept(Make("a", expectsDirections: true), 0);
        // One millisecond before the 10500 deadline nothing changes; the deadline itself closes
        // the window.
        Assert.Equal(Kind.Ignored, controller.Tick(10499).Kind);
        var closed = controller.Tick(10500);
        Assert.Equal((State.MainVisible, true), (closed.Current!.State, closed.Current.DirectionWindowClosed));
        // Directions arriving after the window closed only update the content.
        Assert.Equal(Kind.Merged, controller.Accept(Make("a", 2, directions: OneToOne), 11000).Kind);
        Assert.Equal(State.MainVisible, controller.Current!.State);
    }

    [Fact]
    public void ToUpdateNormalizesWireReminder()
    {
        // Web defaults plus a snake_case naming policy make keys such as reminder_id bind to the
        // PascalCase properties.
        var wire = JsonSerializer.Deserialize<LocalCoachReminder>("""
            {"reminder_id": "r1", "event_type": "high_value_question", "priority": 78, "expires_at_ms": 9000, "main_text": "小美在问价格",
             "version": 2, "directions": [
               {"direction_type": "room", "reason": "带动全场", "action_text": "抛给全场", "example_text": "大家觉得呢", "rank": 1},
               {"direction_type": "relationship", "reason": "点名", "action_text": "点名回答", "example_text": "@小美 好问题", "rank": 1}]}
            """, new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        var update = ProgressiveReminderController.ToUpdate(wire);
        Assert.Equal(("r1", 78, 9000L, 2), (update.ReminderId, update.Priority, update.ExpiresAtMs, update.Version));
        Assert.True(update.ExpectsDirections);
        // Of the two incoming directions, the test expects a single one: the relationship entry,
        // renamed to one_to_one.
        Assert.Equal(("one_to_one", "点名回答"), (update.Directions.Single().DirectionType, update.Directions[0].ActionText));
        // A default reminder whose event type is audio_failure is expected not to wait for
        // directions.
        Assert.False(ProgressiveReminderController.ToUpdate(new LocalCoachReminder { EventType = "audio_failure" }).ExpectsDirections);
    }
}
