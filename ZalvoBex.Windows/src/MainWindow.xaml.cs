/*
 * Routes JSON messages posted from the WebView2 page to actions on the window. HandleMessage
 * parses each message into a "type" string and an optional "payload" element, then switches on the
 * type to call a handler defined elsewhere in the partial class. Most handlers answer by pushing
 * state or a toast back to the page through SendAsync. Any exception thrown while parsing or
 * handling is caught and returned to the page as an "error" message.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using LiveCoachAnchorClient.Wpf.Services;

namespace ZalvoBex.Windows;

public partial class MainWindow
{
    private async Task HandleMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The using declaration keeps the document alive until the method returns; payload is
            // a JsonElement backed by this document, so it stays readable across every awaited
            // handler below.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing "type" or a JSON null gives an empty string, which matches no case, so the
            // message is ignored with no reply. A non-object root or a non-string type throws,
            // which the catch turns into an error reply.
            var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() ?? "" : "";
            // Without a "payload" property this is a default JsonElement whose ValueKind is
            // Undefined, and reading properties from it throws InvalidOperationException.
            var payload = root.TryGetProperty("payload", out var payloadElement) ? payloadElement : default;

            switch (type)
            {
                // Both types get the same full state snapshot.
                case "ready":
                case "getState":
                    await SendStateAsync();
                    break;
                case "getAccountState":
                    await SendAccountStateAsync(true);
                    break;
                case "accountActivate":
                    await ActivateAccountAsync(payload);
                    break;
                case "accountRecover":
                    await RecoverAccountAsync(payload);
                    break;
                case "accountLogout":
                    await LogoutAccountAsync();
                    break;
                case "copyAccountRecoveryCode":
                    await CopyAccountRecoveryCodeAsync(payload);
                    break;
                case "selectVideos":
                    // SelectVideos returns how many videos were added; the toast is sent only when
                    // that count is above zero, while the state refresh is sent either way.
                    var addedVideos = SelectVideos();
                    if (addedVideos > 0)
                        await SendAsync("toast", new { message = $"已添加 {addedVideos} 段录像资料。" });
                    await SendStateAsync();
                    break;
                case "savePlan":
                    await SavePlanAsync(payload);
                    break;
                case "saveBaseline":
                    await SaveBaselineAsync(payload);
                    break;
                case "getLatest":
                    await SendLatestAsync(payload);
                    break;
                case "openOverlay":
                    await OpenOverlayAsync(payload);
                    break;
                case "setOverlay":
                    await SetOverlayAsync(payload);
                    break;
                case "getOverlayStatus":
                    await SendOverlayStatusAsync();
                    break;
                case "resetAll":
                    // Both the store and the in-memory video selection are cleared before the
                    // state is sent, so the snapshot reflects the emptied data.
                    store.ResetAll();
                    selectedVideos.Clear();
                    await SendStateAsync();
                    break;
                case "windowAction":
                    HandleWindowAction(payload);
                    break;
                case "captureScreenshot":
                    var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // The timestamp has one-second resolution, so two captures within the same
                    // second map to the same file path.
                    var shotPath = Path.Combine(desktopFolder, $"LiveCoachAnchorClient_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                    await SaveWebViewScreenshotAsync(shotPath);
                    // The toast is sent only after the save completes; if saving throws, control
                    // jumps to the catch and the page gets an error instead.
                    await SendAsync("toast", new { message = $"截图已保存：{shotPath}" });
                    break;
                case "dragWindow":
                    NativeWindowDrag.BeginDrag(this);
                    break;
                case "getSmartRackStatus":
                    await SendSmartRackStatusAsync();
                    break;
                case "configureAudioAssistants":
                    await ConfigureAudioAssistantsAsync(payload);
                    break;
                case "audioQuickAction":
                    await HandleAudioQuickActionAsync(payload);
                    break;
                case "startVoiceprintCalibration":
                    await StartVoiceprintCalibrationAsync(payload);
                    break;
                case "cancelVoiceprintCalibration":
                    // Cancelling the calibration and stopping its timer both happen before the
                    // status is sent, so the page sees the stopped state.
                    voiceprintCalibration.Cancel();
                    voiceprintCalibrationTimer.Stop();
                    await SendSmartRackStatusAsync();
                    break;
                case "saveAudioSettings":
                    await SaveAudioSettingsAsync(payload);
                    break;
                case "getWeChatCollectorStatus":
                    await RefreshWeChatCollectorUiStateAsync();
                    break;
                case "setWeChatCollector":
                    await SetWeChatCollectorAsync(payload);
                    // The collector status is refreshed after the setting is applied, so the page
                    // receives the state that results from the change.
                    await RefreshWeChatCollectorUiStateAsync();
                    break;
                case "setMediaCapture":
                    await SetMediaCaptureAsync(payload);
                    break;
                case "getDemoState":
                    await SendDemoStateAsync();
                    break;
                case "navigateRoute":
                    await HandleRouteNavigationAsync(payload);
                    break;
                case "demoAction":
                    await HandleDemoActionAsync(payload);
                    break;
                case "getPostLiveCoach":
                    await LoadPostLiveCoachAsync(payload);
                    break;
                case "refinePostLiveOpener":
                    await RefinePostLiveOpenerAsync(payload);
                    break;
                case "copyPostLiveOpener":
                    await CopyPostLiveOpenerAsync(payload);
                    break;
                case "recordPostLiveOutcome":
                    await RecordPostLiveOutcomeAsync(payload);
                    break;
                case "requestBigBoard":
                    await RunBigBoardAudioProbeAsync(payload);
                    break;
                case "getAiSongStatus":
                    await SendAiSongStatusAsync();
                    break;
                case "openAiSongStudio":
                    await OpenAiSongStudioAsync(payload);
                    break;
                case "chooseAiSongFile":
                    await ChooseAiSongFileAsync(payload);
                    break;
                case "aiSongCommand":
                    await HandleAiSongCommandAsync(payload);
                    break;
                case "getVirtualMixerState":
                    // The mixer state is awaited first and then sent as the payload of a
                    // "virtualMixerState" message.
                    await SendAsync("virtualMixerState", await aiVirtualMixer.GetStateAsync());
                    break;
                case "virtualMixerAction":
                    await HandleVirtualMixerActionAsync(payload);
                    break;
                case "confirmSafeExit":
                    // The flag is set before Close() so it is already true when the window starts
                    // closing.
                    forceCloseRequested = true;
                    Close();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is returned to the page. If SendAsync itself throws here,
            // that exception leaves HandleMessage.
            await SendAsync("error", new { message = ex.Message });
        }
    }
}
