/*
 * Shows the current reminder in a small always-on-top card and keeps it in step with a
 * ProgressiveReminderController. New updates enter through ShowReminder, and the timer ticks the
 * controller; both pass the resulting transition to Apply, which notes when a reminder was
 * rendered or merged and then redraws. Render derives the spirit state from the event's visual
 * state, the display state and whether the reminder arrived less than 1.2 seconds ago. Big-board
 * text is set separately and is never touched by Render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalvoBex.Windows;

/// <summary>
/// Topmost borderless reminder card: the warm-light spirit, the main text and, once revealed, the
/// direction. A timer ticks the reminder controller.
/// </summary>
internal sealed class OverlayWindow : Window
{
    /// <summary>
    /// This is the span after a render or merge during which Render passes true as the receiving
    /// flag. For example, a reminder taken at t=10,000 ms counts as receiving until t=11,200 ms.
    /// </summary>
    private const long ReceivingMs = 1200;
    private readonly ProgressiveReminderController controller = new(ProgressiveReminderOptions.FromEnvironment());
    /// <summary>
    /// The timer keeps ticking while the window is hidden and stops only when the window closes.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBlock spiritText = Line(13, Brushes.Gold);
    private readonly TextBlock mainText = Line(18, Brushes.White);
    private readonly TextBlock directionText = Line(14, Brushes.LightGreen);
    private readonly TextBlock boardText = Line(13, Brushes.LightSkyBlue);
    private long receivedAtMs;

    public OverlayWindow()
    {
        Title = "直播提醒";
        Topmost = true;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Alpha 0xCC of 0xFF makes the dark background about 80% opaque, which needs
        // AllowsTransparency to show what lies behind.
        Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x1B, 0x18));
        Width = 380;
        SizeToContent = SizeToContent.Height;
        // The card is placed 24 px in from the top-right corner of the work area. Its width stays
        // 380 while its height follows the content.
        Left = SystemParameters.WorkArea.Right - Width - 24;
        Top = SystemParameters.WorkArea.Top + 24;
        Content = new StackPanel { Margin = new Thickness(16), Children = { spiritText, mainText, directionText, boardText } };
        // DragMove moves the borderless window while the left button is held down on it.
        MouseLeftButtonDown += (_, _) => DragMove();
        timer.Tick += (_, _) => Apply(controller.Tick(Now));
        timer.Start();
        Closed += (_, _) => timer.Stop();
        // The first render shows the hidden state with empty text, before any reminder arrives.
        Render();
    }

    public WarmLightSpiritState Spirit { get; private set; }

    /// <summary>
    /// With no current reminder, this reports Hidden with an empty id and text.
    /// </summary>
    public object Status => new
    {
        open = true,
        visible = IsVisible,
        state = (controller.Current?.State ?? ProgressiveReminderDisplayState.Hidden).ToString(),
        spirit = Spirit.ToString(),
        reminderId = controller.Current?.Update.ReminderId ?? "",
        mainText = controller.Current?.Update.MainText ?? ""
    };

    public void ShowReminder(ProgressiveReminderUpdate update) => Apply(controller.Accept(update, Now));

    public void SetBigBoardAnalyzing(bool analyzing)
    {
        // Clearing removes only the analyzing text, so a summary set by ShowBigBoardSummary
        // survives SetBigBoardAnalyzing(false).
        if (analyzing) boardText.Text = "大盘分析中…";
        else if (boardText.Text == "大盘分析中…") boardText.Text = "";
    }

    /// <summary>
    /// A blank action shows the summary alone; otherwise the action is added on a second line.
    /// </summary>
    public void ShowBigBoardSummary(string summary, string action) =>
        boardText.Text = string.IsNullOrWhiteSpace(action) ? summary : $"{summary}\n建议：{action}";

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void Apply(ProgressiveReminderTransition transition)
    {
        // Only a render or merge moves receivedAtMs. Other transitions, such as plain ticks, do
        // not restart the receiving span.
        if (transition.Kind is ProgressiveReminderTransitionKind.Rendered or ProgressiveReminderTransitionKind.Merged) receivedAtMs = Now;
        Render();
    }

    private void Render()
    {
        var current = controller.Current;
        var eventType = current?.Update.EventType ?? "";
        var visual = CoachVisualState.Resolve(eventType);
        var state = current?.State ?? ProgressiveReminderDisplayState.Hidden;
        // Before any reminder, receivedAtMs is 0, so Now - receivedAtMs is far above 1200 and the
        // receiving flag is false.
        Spirit = WarmLightSpiritPresentation.Resolve(eventType, visual.VisualMode, visual.Urgency, visual.IsCooldown, state, Now - receivedAtMs < ReceivingMs);
        spiritText.Text = $"{visual.Icon} {Spirit}";
        mainText.Text = current?.Update.MainText ?? "";
        // The `!` holds because a null reminder yields the Hidden state, never CombinedVisible.
        var direction = state == ProgressiveReminderDisplayState.CombinedVisible ? current!.Update.Directions.FirstOrDefault() : null;
        directionText.Text = direction is null ? "" : $"{direction.ActionText}：{direction.ExampleText}";
    }

    private static TextBlock Line(double size, Brush brush) =>
        new() { FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
}
