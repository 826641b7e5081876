/*
 * Builds the window's shared services, loads the page from a local folder into WebView2 and
 * carries messages both ways. Page messages arrive through WebMessageReceived and HandleMessage,
 * and replies go out as {type, payload} JSON through SendAsync. Relay calls go through RelayAsync,
 * which cleans the relay URL, makes sure the local relay is started, adds the key header and
 * returns a detached JSON element. Form values from the page are completed by RuntimeConfig before
 * use. While the page is loaded, closing is two-step: the page is asked to confirm, and only once
 * forceCloseRequested is set are the audio, analysis and overlay resources released.
 */
using System.IO;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AiVirtualMixer.Runtime;
using LiveCoachAnchorClient.Services;
using Microsoft.Web.WebView2.Core;

namespace ZalvoBex.Windows;

/// <summary>
/// The window's start, its link to the page, closing, and what every handler shares.
/// </summary>
public partial class MainWindow
{
    private const string PageHost = "app.zalvobex";
    /// <summary>
    /// Relay bodies and relay answers use snake_case names, while page messages keep the web
    /// defaults' camelCase. Swapping the two would change the field names each side reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly JsonSerializerOptions PageJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client serves both relay and account calls, and any call that runs past 30 seconds fails
    /// with a timeout.
    /// </summary>
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly AnchorProfileStore store = new();
    private readonly RuntimeConfig runtimeConfig = RuntimeConfig.FromEnvironment();
    private readonly List<string> selectedVideos;
    private readonly ICommercialCredentialStore credentialStore = new DpapiCommercialCredentialStore();
    private readonly CommercialAccountClient accountClient;
    private readonly AudioToolsConfig audioToolsConfig = AudioToolsConfig.Load();
    private readonly AiVirtualMixerRuntime aiVirtualMixer;
    private readonly AudioTrialRecorder voiceprintCalibration = new();
    /// <summary>
    /// Once started, this fires every 500 ms, and each tick calls OnVoiceprintCalibrationTickAsync,
    /// which is wired in the constructor.
    /// </summary>
    private readonly DispatcherTimer voiceprintCalibrationTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly LocalAnalysisEngine localAnalysisEngine = new();
    private OverlayWindow? overlayWindow;
    private WeChatAssistantView? weChatAssistantView;
    private bool mediaCaptureRequested;
    private bool forceCloseRequested;
    private CancellationTokenSource? bigBoardRequestCancellation;
    private JsonElement? latestBigBoardPayload;

    public MainWindow()
    {
        InitializeComponent();
        // The saved paths are copied into a new list that SelectVideos can extend, and a null
        // saved list becomes empty.
        selectedVideos = [.. store.Load().Videos ?? []];
        accountClient = new CommercialAccountClient(client, credentialStore, Environment.GetEnvironmentVariable("LIVECOACH_ACCOUNT_URL"));
        aiVirtualMixer = new AiVirtualMixerRuntime(audioToolsConfig.AudioSettings);
        voiceprintCalibrationTimer.Tick += async (_, _) => await OnVoiceprintCalibrationTickAsync();
        // WebView2 is set up only after the window has loaded. Until then CoreWebView2 is null and
        // SendAsync posts nothing.
        Loaded += async (_, _) => await InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        await WebView.EnsureCoreWebView2Async();
        // The wwwroot folder beside the executable is served under a virtual https host name, so
        // the page loads without any local web server.
        WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
        // The handler is registered before navigating, so no message the page sends at startup is
        // missed.
        WebView.CoreWebView2.WebMessageReceived += async (_, e) => await HandleMessage(e);
        WebView.CoreWebView2.Navigate($"https://{PageHost}/index.html");
    }

    private Task SendAsync(string type, object? payload)
    {
        // Messages sent before WebView2 is ready are dropped by the null check. The returned task
        // is already complete because posting is synchronous.
        WebView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type, payload }, PageJsonOptions));
        return Task.CompletedTask;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Without a page to confirm the exit, the window closes directly.
        if (!forceCloseRequested && WebView.CoreWebView2 is not null)
        {
            // Cancelling keeps every resource alive. The window only really closes once
            // forceCloseRequested is set or no page is loaded.
            e.Cancel = true;
            _ = SendAsync("confirmExit", new { });
            return;
        }
        // Teardown runs only on the real close, and each service is stopped or disposed before the
        // base handler runs.
        voiceprintCalibration.Cancel();
        aiVirtualMixer.Dispose();
        StopAiSong();
        localAnalysisEngine.Stop();
        weChatAssistantView?.Dispose();
        overlayWindow?.Close();
        base.OnClosing(e);
    }

    private void HandleWindowAction(JsonElement payload)
    {
        switch (ReadJsonText(payload, "action"))
        {
            case "minimize":
                WindowState = WindowState.Minimized;
                break;
            case "maximize":
                // Maximize toggles, so a window that is already maximized returns to normal size.
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                break;
            case "close":
                // Close goes through OnClosing, so while the page is loaded this only asks the
                // page to confirm.
                Close();
                break;
        }
    }

    private async Task SaveWebViewScreenshotAsync(string path)
    {
        // File.Create overwrites any existing file at the path, and the PNG preview is written
        // straight into that stream.
        await using var stream = File.Create(path);
        await WebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
    }

    private static CoachForm ReadForm(JsonElement payload) => new()
    {
        Room = ReadJsonText(payload, "room"),
        RelayUrl = ReadJsonText(payload, "relayUrl"),
        RelayKey = ReadJsonText(payload, "relayKey")
    };

    private CoachForm ResolveForm(JsonElement payload)
    {
        var form = ReadForm(payload);
        // Blank form fields are filled first from the saved plan and then from the environment
        // defaults, so a blank field from the page still gets a value when one is saved or
        // configured.
        runtimeConfig.ApplyTo(form);
        return form;
    }

    private static JsonElement? ReadJsonField(JsonElement element, string name) => JsonFields.Field(element, name);

    private static string ReadJsonText(JsonElement element, string name) => JsonFields.Text(element, name);

    private static bool ReadJsonBool(JsonElement element, string name) => JsonFields.Flag(element, name);

    /// <summary>
    /// This returns the fallback for a missing field, a non-number, or a number that does not fit
    /// in an int, such as 3.5 or 5000000000.
    /// </summary>
    private static int ReadJsonInt(JsonElement element, string name, int fallback) =>
        ReadJsonField(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : fallback;

    private static string CleanRelay(string? url)
    {
        var trimmed = (url ?? "").Trim().TrimEnd('/');
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? trimmed : "";
    }

    private static void AddRelayKey(HttpRequestMessage request, string? relayKey)
    {
        // A blank key adds no header at all rather than an empty one.
        if (!string.IsNullOrWhiteSpace(relayKey)) request.Headers.Add("X-Relay-Key", relayKey.Trim());
    }

    /// <summary>
    /// One relay call: starts the relay if needed, sends the key and returns the JSON answer.
    /// </summary>
    private async Task<JsonElement> RelayAsync(HttpMethod method, CoachForm form, string pathAndQuery, object? body = null)
    {
        var relayUrl = CleanRelay(form.RelayUrl);
        // The URL is checked before the supervisor is called, so an unusable address never reaches
        // it.
        if (string.IsNullOrWhiteSpace(relayUrl)) throw new InvalidOperationException("本机 Relay 地址不可用");
        await LocalRelayProcessSupervisor.EnsureStartedAsync(relayUrl, form.RelayKey);
        using var request = new HttpRequestMessage(method, relayUrl + pathAndQuery);
        AddRelayKey(request, form.RelayKey);
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await client.SendAsync(request);
        // A non-success status throws before the body is read.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The element is cloned because the document is disposed on return, and the clone stays
        // valid on its own.
        return document.RootElement.Clone();
    }

    private Task SendBigBoardErrorAsync(string requestId, string message) =>
        SendAsync("bigBoardReport", new { status = "error", requestId, error = message, updatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });

    /// <summary>
    /// Maps a raw error to the text shown on the page. The exact code "no_live_data" gets its own
    /// hint. Any text containing "401" is reported as a wrong relay key. A blank message gets a
    /// generic retry hint, and anything else is appended to a generic failure prefix.
    /// </summary>
    private static string DescribeBigBoardError(string raw) => raw switch
    {
        "no_live_data" => "还没有收到直播数据，请先打开视频号采集。",
        _ when raw.Contains("401", StringComparison.Ordinal) => "Relay 密钥不正确，请检查直播计划设置。",
        _ when string.IsNullOrWhiteSpace(raw) => "大盘分析失败，请稍后重试。",
        _ => $"大盘分析失败：{raw}"
    };
}
