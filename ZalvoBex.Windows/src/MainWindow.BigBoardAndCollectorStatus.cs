/*
 * Builds two status feeds for the web page hosted by MainWindow. The big-board probe starts the
 * local analysis engine and relay, posts a report request, then polls the relay until a snapshot
 * with the same request id arrives. It sends loading, report or error messages through SendAsync
 * and toggles the overlay's analyzing state. The collector refresh reads timestamps from the
 * WeChat assistant view, an audio-device probe and the engine's capture health. It turns them into
 * status codes and Chinese summary text for one wechatCollectorStatus message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LiveCoachAnchorClient.Platforms;
using LiveCoachAnchorClient.Services;

namespace ZalvoBex.Windows;

public partial class MainWindow : Window
{
    private async Task RunBigBoardAudioProbeAsync(JsonElement payload)
    {
        var form = ReadForm(payload);
        runtimeConfig.ApplyTo(form);
        await EnsureLocalAnalysisEngineAsync().ConfigureAwait(true);
        // Cancels any probe still polling before replacing the source. That probe leaves its loop
        // through the OperationCanceledException handler and reports the timeout text under its
        // own requestId.
        bigBoardRequestCancellation?.Cancel();
        bigBoardRequestCancellation?.Dispose();
        bigBoardRequestCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(95));
        var cancellationToken = bigBoardRequestCancellation.Token;
        var requestId = Guid.NewGuid().ToString("N");
        var requestedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var relayUrl = CleanRelay(form.RelayUrl);
        var room = form.Room.TrimOrFallback("demo");
        // The loading message carries the requestId and timestamps, so later report or error
        // messages can be matched to this probe.
        await SendAsync("bigBoardReport", new { status = "loading", requestId, requestedAtMs = requestedAt, updatedAtMs = requestedAt });
        overlayWindow?.SetBigBoardAnalyzing(true);
        try
        {
            if (string.IsNullOrWhiteSpace(relayUrl)) throw new InvalidOperationException("本机 Relay 地址不可用");
            // Starts or reuses the relay before the first call to it. An empty relay URL has
            // already been rejected, so this step only runs with a usable address.
            await LocalRelayProcessSupervisor.EnsureStartedAsync(relayUrl, form.RelayKey, cancellationToken: default).ConfigureAwait(true);
            var requestUrl = $"{relayUrl}/api/big-board/request?room={Uri.EscapeDataString(room)}";
            using (var request = new HttpRequestMessage(HttpMethod.Post, requestUrl))
            {
                AddRelayKey(request, form.RelayKey);
                request.Content = JsonContent.Create(new { room, requestId, requestedAtMs = requestedAt }, options: JsonOptions);
                using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(true);
                response.EnsureSuccessStatusCode();
            }
            // Polls every 650 ms until a matching snapshot arrives or the token fires. A
            // non-success HTTP status or unparsable JSON throws out of the loop into the general
            // error handler instead of retrying.
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(650, cancellationToken).ConfigureAwait(true);
                // The t parameter changes on every poll, so no two poll URLs are identical.
                var latestUrl = $"{relayUrl}/api/big-board/report/latest?room={Uri.EscapeDataString(room)}&request_id={Uri.EscapeDataString(requestId)}&t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using var latestRequest = new HttpRequestMessage(HttpMethod.Get, latestUrl);
                AddRelayKey(latestRequest, form.RelayKey);
                using var response = await client.SendAsync(latestRequest, cancellationToken).ConfigureAwait(true);
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(true);
                using var document = JsonDocument.Parse(body);
                // A missing or non-object snapshot just means the report is not ready yet, so
                // polling continues.
                if (!document.RootElement.TryGetProperty("snapshot", out var snapshot) || snapshot.ValueKind != JsonValueKind.Object) continue;
                // Skips snapshots left over from other requests. For example, a snapshot whose
                // request_id belongs to an earlier probe is ignored, and the loop waits another
                // 650 ms.
                if (!string.Equals(ReadJsonText(snapshot, "request_id"), requestId, StringComparison.Ordinal)) continue;
                var status = ReadJsonText(snapshot, "status");
                // Once a matching snapshot arrives, the analyzing indicator is cleared whatever
                // the status is.
                overlayWindow?.SetBigBoardAnalyzing(false);
                if (string.Equals(status, "error", StringComparison.OrdinalIgnoreCase))
                {
                    await SendBigBoardErrorAsync(requestId, DescribeBigBoardError(ReadJsonText(snapshot, "error")));
                    break;
                }
                // Clones the snapshot because the JsonDocument it belongs to is disposed at the
                // end of this iteration. The stored element must outlive that document.
                latestBigBoardPayload = snapshot.Clone();
                await SendAsync("bigBoardReport", latestBigBoardPayload.Value);
                // Only a ready snapshot with a report object drives the overlay summary. Any other
                // non-error status is still forwarded to the page and ends the loop.
                if (string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase)
                    && snapshot.TryGetProperty("report", out var report)
                    && report.ValueKind == JsonValueKind.Object)
                {
                    overlayWindow?.ShowBigBoardSummary(
                        ReadJsonText(report, "overlay_summary"),
                        ReadJsonText(report, "overlay_action"));
                }
                break;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached both on the 95-second timeout and when a newer probe cancels this one.
            await SendBigBoardErrorAsync(requestId, "大盘分析等待超时，请确认本地分析与网络后重试。");
        }
        catch (Exception ex)
        {
            await SendBigBoardErrorAsync(requestId, DescribeBigBoardError(ex.Message));
        }
        finally
        {
            // Runs on every exit path, so the overlay never stays stuck in the analyzing state; a
            // probe superseded by a newer one leaves that probe's state alone.
            if (bigBoardRequestCancellation?.Token == cancellationToken) overlayWindow?.SetBigBoardAnalyzing(false);
        }
    }
    /// <summary>
    /// Recomputed from scratch on every call. All timestamps are Unix milliseconds, and zero means
    /// the event has not happened.
    /// </summary>
    private async Task RefreshWeChatCollectorUiStateAsync()
    {
        var context = AnchorProfileStore.LoadActiveCoachContext();
        var snapshot = weChatAssistantView?.CurrentSnapshot;
        var nowForCollector = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var createdAtMs = weChatAssistantView?.CreatedAtMs ?? 0;
        var dashboardActivityAtMs = weChatAssistantView?.LastDashboardActivityAtMs ?? 0;
        var messageActivityAtMs = weChatAssistantView?.LastMessageActivityAtMs ?? 0;
        var collectorActivityAtMs = weChatAssistantView?.LastCollectorActivityAtMs ?? 0;
        var collectorSnapshotAtMs = weChatAssistantView?.LastCollectorSnapshotAtMs ?? 0;
        var sourceAttached = weChatAssistantView is not null;
        var collectorAttached = weChatAssistantView?.CollectorAttached ?? false;
        var collectorSessionLikelyInvalid = weChatAssistantView?.CollectorSessionLikelyInvalid ?? false;
        var consecutiveInvalidSessionPayloads = weChatAssistantView?.ConsecutiveInvalidSessionPayloads ?? 0;
        // The payload counts as fresh when the last collector snapshot is at most 20 s old. For
        // example, a snapshot 15,000 ms old is fresh and one 25,000 ms old is not.
        var collectorPayloadFresh = collectorSnapshotAtMs > 0 && nowForCollector - collectorSnapshotAtMs <= 20_000;
        // Grace applies only during the first 30 s after the view was created, and only until a
        // fresh payload shows up.
        var collectorStartupGraceActive = collectorAttached
            && createdAtMs > 0
            && nowForCollector - createdAtMs < 30_000
            && !collectorPayloadFresh;

        // The negated comparison means at most 20,000 ms since dashboard activity. The same rule
        // applies to message activity below.
        var liveDataFresh = collectorAttached
            && dashboardActivityAtMs > 0
            && !(nowForCollector - dashboardActivityAtMs > 20_000);
        var messageFresh = collectorAttached
            && messageActivityAtMs > 0
            && !(nowForCollector - messageActivityAtMs > 20_000);
        // Receiving requires a fresh collector payload plus recent dashboard or message activity.
        var receiving = collectorPayloadFresh && (liveDataFresh || messageFresh);
        // Listening holds while the collector is attached, as long as dashboard activity has never
        // happened or happened within 20 s.
        var interfaceListening = collectorAttached
            && (dashboardActivityAtMs <= 0 || !(nowForCollector - dashboardActivityAtMs > 20_000));
        // Checks run in precedence order: no view, collector not attached, session lost, startup
        // grace, fresh payload, an older snapshot (stalled), other collector activity (idle), and
        // finally listening. For example, an attached valid session 40 s old whose last snapshot
        // is 25 s old resolves to stalled.
        var collectorStatus = !sourceAttached
            ? "not_started"
            : !collectorAttached
                ? "starting"
                : collectorSessionLikelyInvalid
                    ? "session_lost"
                    : collectorStartupGraceActive
                        ? "starting"
                : collectorPayloadFresh
                    ? (receiving ? "receiving" : "listening")
                    : collectorSnapshotAtMs > 0
                        ? "stalled"
                        : collectorActivityAtMs > 0
                            ? "idle"
                            : "listening";
        var collectorDetail = collectorStatus switch
        {
            "receiving" => "接口数据接收中",
            "session_lost" => "登录已失效或被其他页面顶掉 · 点击这里重新登录",
            "stalled" => "直播数据已停止更新 · 点击这里检查登录",
            "idle" => "接口已监听，暂时无新数据",
            "listening" => "接口已监听，等待直播数据",
            "starting" => "采集页面启动中",
            _ => "尚未启动采集"
        };
        // The receiving text is refined by which of the two sources is fresh. For example, fresh
        // messages with a stale dashboard give the "dashboard not yet recovered" wording.
        if (collectorStatus == "receiving")
        {
            collectorDetail = liveDataFresh && messageFresh
                ? "直播数据与互动接口采集中"
                : liveDataFresh
                    ? "直播数据接口采集中，互动消息等待中"
                    : "互动消息已采集，直播数据看板尚未恢复";
        }
        // The audio device probe is read again on every refresh.
        var audioDeviceProbe = WindowsAudioDeviceProbe.Read();

        // A positive process id is the only test used here for a running engine.
        var engineRunning = localAnalysisEngine.ProcessId > 0;
        var mediaCaptureHealth = localAnalysisEngine.ReadCaptureHealth();
        // A scene counts as recognized only when it is fresh, has samples, and has confidence of
        // at least 0.55. A confidence of 0.6 passes and shows as 60% through the P0 format.
        var sceneRecognized = mediaCaptureHealth.SceneFresh
            && mediaCaptureHealth.SceneSampleCount > 0
            && mediaCaptureHealth.SceneConfidence >= 0.55;
        var recognizedSceneSummary = sceneRecognized
            ? $"已识别：{mediaCaptureHealth.SceneLabel}（{mediaCaptureHealth.SceneConfidence:P0}）"
            : "";
        // A static preview needs a fresh, frozen, near-motionless and very dark image, and no
        // recognized scene. A recognized scene always overrides this check.
        var staticPreview = mediaCaptureHealth.VisualHeartbeatFresh
            && mediaCaptureHealth.ImageFresh
            && mediaCaptureHealth.VisualFrozen
            && mediaCaptureHealth.VisualMotion <= 0.001
            && mediaCaptureHealth.VisualBrightness < 0.06
            && !sceneRecognized;

        // The first matching condition picks the summary. The order runs: capture not requested,
        // engine down, stale status, static preview, unhealthy visuals, success, and then partial
        // audio/visual states.
        var mediaCaptureSummary = !mediaCaptureRequested
            ? "未开启 · 不采集本机音画"
            : !engineRunning
                ? localAnalysisEngine.Status
                : !mediaCaptureHealth.StatusFresh
                    ? "采集引擎已启动，等待真实音画数据"
                    : staticPreview
                        ? "已连接直播伴侣 · 预览画面持续静止或仍在加载，请等人物画面出现"
                        : mediaCaptureHealth.VisualHeartbeatFresh && !mediaCaptureHealth.VisualContentHealthy
                            ? mediaCaptureHealth.VisualBrightness <= 0.005
                                ? "画面接近全黑 · 请保持直播伴侣预览可见"
                                : "画面暂未形成有效截图 · 正在继续检测"
                    : mediaCaptureHealth.CaptureSucceeded
                        ? string.IsNullOrWhiteSpace(recognizedSceneSummary)
                            ? $"采集成功 · 音频和画面已接入 AI（{mediaCaptureHealth.SelectedWindowTitle}）"
                            : $"采集成功 · {recognizedSceneSummary}"
                    : mediaCaptureHealth.AudioFresh && !mediaCaptureHealth.SelectedWindow
                        ? "音频已采集 · 正在识别直播窗口"
                        : mediaCaptureHealth.AudioFresh && !mediaCaptureHealth.VisualHeartbeatFresh
                            ? "音频已采集 · 画面连接中"
                            : !mediaCaptureHealth.AudioFresh && mediaCaptureHealth.VisualHeartbeatFresh
                                ? "画面已采集 · 等待音频"
                                : "引擎运行中 · 尚未收到有效音画";
        // Reports whichever of the two collector timestamps is newer.
        var latestActivityAtMs = Math.Max(collectorActivityAtMs, collectorSnapshotAtMs);

        // Keeps the five newest comments by timestamp. A missing snapshot yields an empty array.
        var recentLiveComments = (snapshot?.Comments ?? [])
            .OrderByDescending(item => item.TimestampMs)
            .Take(5)
            .Select(item => new { userName = item.UserName, content = item.Content, timestampMs = item.TimestampMs })
            .ToArray();
        // The page gets both the derived flags and the raw timestamps and health values they came
        // from. mediaCaptureActive excludes a static preview even when the capture itself
        // succeeded. The relay URL and room are resolved from the active session plan through
        // runtimeConfig.
        await SendAsync("wechatCollectorStatus", new
            {
                active = sourceAttached,
                openInLoadingPage = sourceAttached && (CollectorContentHost.Visibility == Visibility.Visible),
                reachable = collectorAttached,
                receiving = receiving,
                interfaceListening = interfaceListening,
                status = collectorStatus,
                detail = collectorDetail,
                sessionLikelyInvalid = collectorSessionLikelyInvalid,
                consecutiveInvalidSessionPayloads = consecutiveInvalidSessionPayloads,
                startupGrace = collectorStartupGraceActive,
                protocolFresh = collectorPayloadFresh,
                source = weChatAssistantView?.CollectorStatus ?? "尚未打开视频号采集",
                analysisEngineStatus = weChatAssistantView?.AnalysisStatus ?? localAnalysisEngine.Status,
                analysisEngineRunning = engineRunning,
                analysisEngineProcessId = localAnalysisEngine.ProcessId,
                microphoneDetected = audioDeviceProbe.Microphone.Detected,
                microphoneDetail = audioDeviceProbe.Microphone.Detail,
                microphoneStatus = audioDeviceProbe.Microphone.Detected
                    ? engineRunning ? "engine_running" : "engine_stopped"
                    : "missing",
                microphoneSummary = audioDeviceProbe.Microphone.Detected
                    ? engineRunning ? "麦克风已识别，转写引擎运行中" : "麦克风已识别，转写引擎未启动"
                    : "未检测到麦克风",
                mediaCaptureRequested = mediaCaptureRequested,
                mediaCaptureRunning = engineRunning,
                mediaCaptureActive = mediaCaptureRequested && mediaCaptureHealth.CaptureSucceeded && !staticPreview,
                mediaCaptureSummary = mediaCaptureSummary,
                mediaCaptureTarget = mediaCaptureHealth.SelectedWindowTitle,
                mediaCaptureAudio = mediaCaptureHealth.AudioFresh,
                mediaCaptureVisual = mediaCaptureHealth.VisualHeartbeatFresh,
                mediaCaptureVisualHealthy = mediaCaptureHealth.VisualContentHealthy,
                mediaCaptureVisualBrightness = mediaCaptureHealth.VisualBrightness,
                mediaCaptureVisualMotion = mediaCaptureHealth.VisualMotion,
                mediaCaptureVisualFrozen = mediaCaptureHealth.VisualFrozen,
                mediaCaptureImageFresh = mediaCaptureHealth.ImageFresh,
                mediaCaptureSceneRecognized = sceneRecognized,
                mediaCaptureSceneLabel = mediaCaptureHealth.SceneLabel,
                mediaCaptureSceneLinkMic = mediaCaptureHealth.SceneLinkMic,
                mediaCaptureScenePk = mediaCaptureHealth.ScenePk,
                mediaCaptureSceneConfidence = mediaCaptureHealth.SceneConfidence,
                mediaCaptureSceneSampleCount = mediaCaptureHealth.SceneSampleCount,
                mediaCaptureStatus = engineRunning
                    ? mediaCaptureSummary
                    : mediaCaptureRequested ? localAnalysisEngine.Status : "未开启音画采集",
                voiceprintCalibrated = audioToolsConfig.VoiceprintCalibrationPassed,
                relayUrl = runtimeConfig.ResolveRelayUrl(context?.SessionPlan?.RelayUrl),
                room = runtimeConfig.ResolveRoom(context?.SessionPlan?.Room),
                timedReminderEnabled = runtimeConfig.TimedReminderEnabled,
                visionAssistantEnabled = context?.SessionPlan?.VisionSemanticEnabled is true,
                liveRoomOpened = snapshot?.IsLiving ?? false,
                viewerCount = snapshot?.Viewers ?? 0,
                cumulativeViewers = snapshot?.CumulativeViewers ?? 0,
                commentCount = snapshot?.Comments.Count ?? 0,
                cumulativeComments = snapshot?.CumulativeComments ?? 0,
                recentComments = recentLiveComments,
                giftCount = snapshot?.Gifts.Count ?? 0,
                likeCount = snapshot?.Heat ?? 0,
                createdAtMs = createdAtMs,
                dashboardActivityAtMs = dashboardActivityAtMs,
                messageActivityAtMs = messageActivityAtMs,
                collectorSnapshotAtMs = collectorSnapshotAtMs,
                lastActivityAtMs = latestActivityAtMs,
        });
    }
}
