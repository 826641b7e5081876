/*
 * Page handlers for the live room: the WeChat collector view forwards snapshots to the relay,
 * media capture drives the local analysis engine, and the post-live calls read or send room data
 * through the relay and report back with messages or toasts.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace ZalvoBex.Windows;

public partial class MainWindow
{
    private async Task SetWeChatCollectorAsync(JsonElement payload)
    {
        // Disabling disposes the view, so enabling again builds a new one.
        if (!ReadJsonBool(payload, "enabled"))
        {
            weChatAssistantView?.Dispose();
            weChatAssistantView = null;
            CollectorContentHost.Visibility = Visibility.Collapsed;
            return;
        }
        // The view is created once; a later call only changes visibility.
        if (weChatAssistantView is null)
        {
            var form = ResolveForm(default);
            // The room name is URL-escaped into the query string.
            var path = $"/api/live/snapshot?room={Uri.EscapeDataString(form.Room)}";
            weChatAssistantView = new WeChatAssistantView(CollectorContentHost, snapshot => RelayAsync(HttpMethod.Post, form, path, snapshot));
            await weChatAssistantView.StartAsync();
        }
        // show only toggles visibility; collection keeps running while hidden.
        CollectorContentHost.Visibility = ReadJsonBool(payload, "show") ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task SetMediaCaptureAsync(JsonElement payload)
    {
        mediaCaptureRequested = ReadJsonBool(payload, "enabled");
        if (mediaCaptureRequested) await EnsureLocalAnalysisEngineAsync();
        else localAnalysisEngine.Stop();
        await RefreshWeChatCollectorUiStateAsync();
    }

    private Task EnsureLocalAnalysisEngineAsync()
    {
        // Starts only when nothing is running, so repeated requests do not launch a second engine.
        if (localAnalysisEngine.ProcessId == 0) localAnalysisEngine.Start();
        return Task.CompletedTask;
    }

    private async Task LoadPostLiveCoachAsync(JsonElement payload)
    {
        var form = ResolveForm(payload);
        await SendAsync("postLiveCoach", await RelayAsync(HttpMethod.Get, form, $"/api/post-live/coach?room={Uri.EscapeDataString(form.Room)}"));
    }

    private async Task RefinePostLiveOpenerAsync(JsonElement payload)
    {
        var form = ResolveForm(payload);
        var body = new { room = form.Room, opener = ReadJsonText(payload, "opener"), style = ReadJsonText(payload, "style") };
        await SendAsync("postLiveOpener", await RelayAsync(HttpMethod.Post, form, "/api/post-live/opener/refine", body));
    }

    private async Task CopyPostLiveOpenerAsync(JsonElement payload)
    {
        var opener = ReadJsonText(payload, "opener").Trim();
        // A blank or whitespace-only opener is not copied.
        if (opener.Length == 0)
        {
            await SendAsync("toast", new { message = "还没有可复制的开场白。" });
            return;
        }
        Clipboard.SetText(opener);
        await SendAsync("toast", new { message = "开场白已复制。" });
    }

    private async Task RecordPostLiveOutcomeAsync(JsonElement payload)
    {
        var form = ResolveForm(payload);
        var body = new { room = form.Room, opener = ReadJsonText(payload, "opener"), outcome = ReadJsonText(payload, "outcome") };
        // The relay's reply is not used; the toast follows only if the call returns without
        // throwing.
        await RelayAsync(HttpMethod.Post, form, "/api/post-live/outcome", body);
        await SendAsync("toast", new { message = "已记录本场开场效果。" });
    }
}
