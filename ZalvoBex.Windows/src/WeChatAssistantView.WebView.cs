/*
 * Hosts a second WebView2 in a given grid, loads the collector page named by an environment
 * variable, and feeds each JSON response that page receives into AcceptPayload. StartAsync must
 * run first: it adds the control, installs the response script and the message handler, and then
 * navigates. When no URL is set, it stops early with a status message. Each accepted snapshot is
 * passed to the forward callback, and the outcome is kept in AnalysisStatus for display.
 */
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZalvoBex.Windows;

/// <summary>
/// The collector page (LIVECOACH_COLLECTOR_URL) in a WebView2 inside the window's collector host.
/// A script added on document creation posts every JSON fetch/XHR response to this view.
/// </summary>
internal sealed partial class WeChatAssistantView(Grid host, Func<WeChatLiveSnapshot, Task> forward) : IDisposable
{
    /// <summary>
    /// Wraps fetch and XMLHttpRequest.open in every document. Fetch responses are cloned, so the
    /// page still reads its own body, and a body that is not JSON is dropped by the catch in post.
    /// </summary>
    private const string ResponseScript = """
        (() => {
          const post = (url, text) => {
            try { window.chrome.webview.postMessage({ url: String(url), body: JSON.parse(text) }); } catch { }
          };
          const fetchOriginal = window.fetch;
          window.fetch = async (...args) => {
            const response = await fetchOriginal(...args);
            response.clone().text().then(text => post(response.url, text), () => { });
            return response;
          };
          const open = XMLHttpRequest.prototype.open;
          XMLHttpRequest.prototype.open = function (method, url, ...rest) {
            this.addEventListener('load', () => { try { post(url, this.responseText); } catch { } });
            return open.call(this, method, url, ...rest);
          };
        })();
        """;

    private readonly WebView2 webView = new();

    public bool CollectorAttached { get; private set; }
    public string CollectorStatus { get; private set; } = "采集页面启动中";
    public string AnalysisStatus { get; private set; } = "等待直播数据";

    public async Task StartAsync()
    {
        host.Children.Add(webView);
        await webView.EnsureCoreWebView2Async();
        // The script is added before navigating, so it is already in place when the collector
        // document is created.
        await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ResponseScript);
        webView.CoreWebView2.WebMessageReceived += OnWebMessage;
        var url = Environment.GetEnvironmentVariable("LIVECOACH_COLLECTOR_URL");
        if (string.IsNullOrWhiteSpace(url))
        {
            CollectorStatus = "未配置采集页面地址（LIVECOACH_COLLECTOR_URL）";
            return;
        }
        webView.CoreWebView2.NavigationCompleted += (_, e) =>
        {
            // This is set on every navigation, so a later failed navigation marks the collector
            // detached again.
            CollectorAttached = e.IsSuccess;
            CollectorStatus = e.IsSuccess ? $"采集页面已打开：{url}" : $"采集页面打开失败：{e.WebErrorStatus}";
        };
        webView.CoreWebView2.Navigate(url);
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var document = JsonDocument.Parse(e.WebMessageAsJson);
        // Messages without a body, and bodies that do not update the snapshot, go no further.
        if (JsonFields.Field(document.RootElement, "body") is not { } body) return;
        if (!AcceptPayload(body, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) return;
        try
        {
            // AcceptPayload returned true, so CurrentSnapshot is set. A failing forward only
            // changes AnalysisStatus.
            await forward(CurrentSnapshot!);
            AnalysisStatus = "直播数据已转发到 Relay";
        }
        catch (Exception ex)
        {
            AnalysisStatus = $"直播数据转发失败：{ex.Message}";
        }
    }

    public void Dispose()
    {
        // The control is removed from the grid before disposal, so the host does not keep a
        // disposed child.
        host.Children.Remove(webView);
        webView.Dispose();
    }
}
