/*
 * Handles the page's overlay and demo messages. Each handler reads a JSON payload from the page,
 * creates, shows or hides the reminder overlay, and answers with a status message through
 * SendAsync. ShowOverlay creates the overlay on first use, and the field is cleared when that
 * window closes, so every other use goes through a null check. Reminders reach the overlay either
 * from the relay's latest coach answer or from a demo reminder built here, and both are turned
 * into updates by ProgressiveReminderController.ToUpdate. currentRoute and demoRunning are kept
 * here so they can be echoed back to the page.
 */
using System.Net.Http;
using System.Text.Json;
using AiVirtualMixer.Contract.LocalCoach;

namespace ZalvoBex.Windows;

public partial class MainWindow
{
    /// <summary>
    /// These are offered to the page as demo choices. The first entry is the fallback when a play
    /// request names no event type.
    /// </summary>
    private static readonly string[] DemoEventTypes =
        ["high_value_question", "gift_support", "pk_start", "core_fan_departure", "anchor_positive_momentum", "solo_content_void", "audio_failure"];

    /// <summary>
    /// This starts at "home", and a navigation message with a blank route keeps the current value.
    /// </summary>
    private string currentRoute = "home";
    private bool demoRunning;

    private OverlayWindow ShowOverlay()
    {
        if (overlayWindow is null)
        {
            overlayWindow = new OverlayWindow();
            // Clearing the field on close lets the next ShowOverlay build a fresh window instead
            // of showing one that is already closed.
            overlayWindow.Closed += (_, _) => overlayWindow = null;
        }
        overlayWindow.Show();
        return overlayWindow;
    }

    private Task OpenOverlayAsync(JsonElement payload)
    {
        ShowOverlay();
        return SendOverlayStatusAsync();
    }

    private Task SetOverlayAsync(JsonElement payload)
    {
        // A false "visible" flag hides the overlay. Hiding keeps the window and its controller
        // state, unlike closing, so a later show resumes the same reminder.
        if (ReadJsonBool(payload, "visible")) ShowOverlay();
        else overlayWindow?.Hide();
        return SendOverlayStatusAsync();
    }

    /// <summary>
    /// When no overlay exists, a placeholder with the same fields as OverlayWindow.Status is sent,
    /// so the page reads one shape either way.
    /// </summary>
    private Task SendOverlayStatusAsync() => SendAsync("overlayStatus", overlayWindow?.Status ?? new
    {
        open = false,
        visible = false,
        state = nameof(ProgressiveReminderDisplayState.Hidden),
        spirit = nameof(WarmLightSpiritState.Idle),
        reminderId = "",
        mainText = ""
    });

    private async Task SendLatestAsync(JsonElement payload)
    {
        var form = ResolveForm(payload);
        // The room comes from the resolved form, falls back to "demo" when blank, and is escaped
        // into the query string. RelayAsync throws when the relay URL is unusable.
        var latest = await RelayAsync(HttpMethod.Get, form, $"/api/coach/latest?room={Uri.EscapeDataString(form.Room.TrimOrFallback("demo"))}");
        // Only an object-valued "reminder" is pushed to an already open overlay. The full relay
        // answer is still sent to the page afterwards, whether or not it held a reminder.
        if (ReadJsonField(latest, "reminder") is { ValueKind: JsonValueKind.Object } reminder)
        {
            overlayWindow?.ShowReminder(ProgressiveReminderController.ToUpdate(reminder.Deserialize<LocalCoachReminder>(JsonOptions)!));
        }
        await SendAsync("latest", latest);
    }

    private Task HandleRouteNavigationAsync(JsonElement payload)
    {
        currentRoute = ReadJsonText(payload, "route").TrimOrFallback(currentRoute);
        return SendAsync("route", new { route = currentRoute });
    }

    private Task SendDemoStateAsync() => SendAsync("demoState", new { route = currentRoute, running = demoRunning, eventTypes = DemoEventTypes });

    /// <summary>
    /// Plays a reminder made here, without the relay, through the overlay.
    /// </summary>
    private Task HandleDemoActionAsync(JsonElement payload)
    {
        // Any action other than "play", including a missing one, stops the demo and hides the
        // overlay.
        if (ReadJsonText(payload, "action") == "play")
        {
            var eventType = ReadJsonText(payload, "eventType").TrimOrFallback(DemoEventTypes[0]);
            // One timestamp feeds the event id, the creation time and the expiry. For example, a
            // play at t ms expires at t + 60,000, which is one minute later.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var reminder = new LocalCoachReminder
            {
                ReminderId = $"demo-{Guid.NewGuid():N}",
                EventId = $"demo-event-{now}",
                EventType = eventType,
                Priority = CoachVisualState.Resolve(eventType).Urgency,
                CreatedAtMs = now,
                ExpiresAtMs = now + 60_000,
                MainText = ReadJsonText(payload, "mainText").TrimOrFallback("演示提醒：这是一条本地生成的提醒。"),
                CharacterState = "demo",
                Version = 1,
                Phase = "main"
            };
            // ShowOverlay creates the window if needed, so a demo play works even before the
            // overlay was opened.
            ShowOverlay().ShowReminder(ProgressiveReminderController.ToUpdate(reminder));
            demoRunning = true;
        }
        else
        {
            demoRunning = false;
            overlayWindow?.Hide();
        }
        return SendDemoStateAsync();
    }
}
