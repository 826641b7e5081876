/*
 * Saves the page's session plan, anchor baseline and chosen videos into the profile store, and
 * reports state back to the page. Each save reloads the stored context and replaces one part with
 * a `with` copy, so the parts already saved are kept. After a plan or baseline save, the whole
 * state, including the catalog labels, is sent again so the page can redraw.
 */
using System.Text.Json;
using LiveCoachAnchorClient.Services;
using Microsoft.Win32;

namespace ZalvoBex.Windows;

public partial class MainWindow
{
    private Task SendStateAsync()
    {
        var context = store.Load();
        return SendAsync("state", new
        {
            plan = context.SessionPlan,
            baseline = context.Baseline,
            videos = selectedVideos,
            personaLabels = AnchorPersonaCatalog.PersonaLabels,
            stageLabels = AnchorPersonaCatalog.StageLabels,
            goalLabels = AnchorPersonaCatalog.GoalLabels
        });
    }

    private async Task SavePlanAsync(JsonElement payload)
    {
        var form = ResolveForm(payload);
        // The relay URL is cleaned before saving, so an invalid or non-http address is stored as
        // an empty string.
        var plan = new SessionPlan(form.Room, CleanRelay(form.RelayUrl), form.RelayKey, ReadJsonBool(payload, "visionSemanticEnabled"));
        store.Save(store.Load() with { SessionPlan = plan });
        await SendAsync("toast", new { message = "直播计划已保存。" });
        await SendStateAsync();
    }

    private async Task SaveBaselineAsync(JsonElement payload)
    {
        // The stage is normalized once, up front, because both the stored label and its code are
        // derived from that same value.
        var stage = AnchorPersonaCatalog.NormalizeStageLabel(ReadJsonText(payload, "stage"));
        var baseline = new AnchorBaseline(
            AnchorPersonaCatalog.NormalizePersonaSelection(ReadJsonText(payload, "persona")),
            stage,
            AnchorPersonaCatalog.StageCode(stage),
            AnchorPersonaCatalog.NormalizeGoalSelection(ReadJsonText(payload, "goals")));
        store.Save(store.Load() with { Baseline = baseline });
        await SendStateAsync();
    }

    private int SelectVideos()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = "选择直播录像",
            Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.flv;*.wmv;*.webm|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) != true) return 0;
        // Paths already chosen are skipped, compared case-insensitively, so the count returned
        // covers only newly added files. Cancelling the dialog returns 0 without touching the
        // store.
        var added = dialog.FileNames.Where(path => !selectedVideos.Contains(path, StringComparer.OrdinalIgnoreCase)).ToList();
        selectedVideos.AddRange(added);
        store.Save(store.Load() with { Videos = [.. selectedVideos] });
        return added.Count;
    }
}
