/*
 * Maps free-form text about a streamer's persona, career stage and goals onto the fixed Chinese
 * labels held in the three arrays. Persona and goal parsing run the same two passes. Whole catalog
 * labels found anywhere in the text are taken first, in catalog order. Then each
 * separator-delimited fragment is mapped through keyword rules. Duplicates are dropped, and the
 * list is cut to one persona or two goals. The Normalize methods add defaults for empty results,
 * and StageCode turns a stage label into an English code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoBex.Windows;

internal static class AnchorPersonaCatalog
{
    public static readonly string[] PersonaLabels =
    [
        "直球热烈",
        "甜酷反差",
        "嘴硬心软",
        "元气带动",
        "御姐掌场",
        "松弛搞笑",
        "温柔走心",
        "清冷回撩",
    ];

    public static readonly string[] StageLabels =
    [
        "新手期",
        "成长期",
        "稳定期",
        "成熟期",
    ];

    public static readonly string[] GoalLabels =
    [
        "少打扰高命中",
        "强化人设",
        "提升高价值弹幕",
        "经营高潜粉丝",
        "自然承接礼物",
        "PK站队上票",
        "提升留人",
        "控制节奏",
    ];

    public static string NormalizePersonaSelection(string value)
    {
        var selected = ParsePersonas(value);
        // An empty or unrecognised input falls back to "温柔走心".
        return selected.FirstOrDefault() ?? "温柔走心";
    }

    public static IReadOnlyList<string> ParsePersonas(string value)
    {
        var text = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text)) return [];
        var selected = new List<string>();
        foreach (var persona in PersonaLabels)
        {
            if (!ContainsPersona(text, persona)) continue;
            selected.Add(persona);
        }
        // Fragments are mapped only after the whole-label scan, so a label written in full
        // outranks any keyword fragment. For example, "傲娇 温柔走心" yields "温柔走心" first, then "嘴硬心软"
        // from "傲娇", and Take(1) keeps "温柔走心".
        foreach (var part in text.Split(['、', ',', '，', '/', '|', ';', '；', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var normalized = NormalizePersonaLabel(part);
            if (string.IsNullOrWhiteSpace(normalized)) continue;
            if (!selected.Contains(normalized, StringComparer.Ordinal)) selected.Add(normalized);
        }
        // Only one persona survives, so the caller always gets at most a single entry.
        return selected.Take(1).ToArray();
    }

    public static string NormalizeStageLabel(string value)
    {
        var text = (value ?? "").Trim();
        // Novice keywords are tested before advanced ones. As a result, "不会播", which contains the
        // advanced keyword "会播", resolves to "新手期". Text matching nothing, including empty text,
        // becomes "成长期".
        if (ContainsAny(text, ["新手", "新人", "小白", "刚播", "不会播", "novice"])) return "新手期";
        if (ContainsAny(text, ["成熟", "高阶", "头部", "老主播", "强主播", "会播", "advanced"])) return "成熟期";
        if (ContainsAny(text, ["稳定", "固定粉", "稳定盘", "stable"])) return "稳定期";
        return "成长期";
    }

    public static string StageCode(string value)
    {
        return NormalizeStageLabel(value) switch
        {
            "新手期" => "novice",
            "稳定期" => "stable",
            "成熟期" => "advanced",
            _ => "growth",
        };
    }

    public static string NormalizeGoalSelection(string value)
    {
        var selected = ParseGoals(value);
        // Up to two goals are joined with "、", which is also one of the split separators, so the
        // output parses back to the same goals.
        return selected.Count == 0 ? "少打扰高命中" : string.Join("、", selected);
    }

    public static IReadOnlyList<string> ParseGoals(string value)
    {
        var text = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text)) return [];
        var selected = new List<string>();
        foreach (var goal in GoalLabels)
        {
            if (!ContainsGoal(text, goal)) continue;
            selected.Add(goal);
        }
        // For example, "PK/留人" matches no whole label, so the split parts map to "PK站队上票" and
        // "提升留人".
        foreach (var part in text.Split(['、', ',', '，', '/', '|', ';', '；', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var normalized = NormalizeGoalLabel(part);
            if (string.IsNullOrWhiteSpace(normalized)) continue;
            if (!selected.Contains(normalized, StringComparer.Ordinal)) selected.Add(normalized);
        }
        // Only the first two goals are kept, with whole-label matches ahead of keyword matches.
        return selected.Take(2).ToArray();
    }

    private static string NormalizePersonaLabel(string value)
    {
        var text = value.Trim();
        if (string.IsNullOrWhiteSpace(text)) return "";
        // An exact label returns as is; otherwise the first matching keyword group wins, so rule
        // order decides overlaps.
        if (PersonaLabels.Contains(text, StringComparer.Ordinal)) return text;
        if (ContainsAny(text, ["外冷内热", "甜妹", "甜美", "甜酷"])) return "甜酷反差";
        if (ContainsAny(text, ["嘴硬", "傲娇", "护短"])) return "嘴硬心软";
        if (ContainsAny(text, ["高冷", "清冷", "冷淡", "神秘", "疏离"])) return "清冷回撩";
        if (ContainsAny(text, ["御姐", "掌控", "强势"])) return "御姐掌场";
        if (ContainsAny(text, ["元气", "活力", "热情", "阳光"])) return "元气带动";
        if (ContainsAny(text, ["俏皮", "有梗", "松弛", "搞笑", "抽象"])) return "松弛搞笑";
        if (ContainsAny(text, ["温柔", "陪伴", "治愈", "共情", "知性", "故事"])) return "温柔走心";
        if (ContainsAny(text, ["真诚", "直率", "直球", "大方", "爽朗"])) return "直球热烈";
        return "";
    }

    private static bool ContainsPersona(string text, string persona)
    {
        return text.Contains(persona, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeGoalLabel(string value)
    {
        var text = value.Trim();
        if (string.IsNullOrWhiteSpace(text)) return "";
        if (ContainsAny(text, ["少打扰", "高命中", "关键节点", "低打扰"])) return "少打扰高命中";
        // Persona words such as "温柔" or "嘴硬" count here as a goal of strengthening the persona.
        // They are not treated as a persona choice.
        if (ContainsAny(text, ["人设", "标签", "记忆点", "清冷", "温柔", "反差", "嘴硬"])) return "强化人设";
        if (ContainsAny(text, ["高价值弹幕", "弹幕质量", "评论质量", "互动质量", "问题"])) return "提升高价值弹幕";
        if (ContainsAny(text, ["高潜", "潜力粉", "核心粉", "老粉", "榜单", "粉丝经营"])) return "经营高潜粉丝";
        if (ContainsAny(text, ["礼物", "接礼", "收礼", "感谢", "承接", "转化"])) return "自然承接礼物";
        if (ContainsAny(text, ["PK", "pk", "上票", "站队", "带队", "票数"])) return "PK站队上票";
        if (ContainsAny(text, ["留人", "涨粉", "新人", "转粉", "在线", "热度"])) return "提升留人";
        if (ContainsAny(text, ["节奏", "不断档", "控场", "稳场"])) return "控制节奏";
        // The exact-label check comes last, but each label contains a keyword from its own rule or
        // an earlier rule that maps to the same label.
        return GoalLabels.Contains(text, StringComparer.Ordinal) ? text : "";
    }

    private static bool ContainsGoal(string text, string goal)
    {
        if (text.Contains(goal, StringComparison.OrdinalIgnoreCase)) return true;
        // Two goals also match longer phrasings that do not contain the label verbatim.
        if (goal == "经营高潜粉丝" && text.Contains("识别并经营高潜粉丝", StringComparison.OrdinalIgnoreCase)) return true;
        return goal == "PK站队上票" && text.Contains("PK 站队与上票节点", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAny(string text, IReadOnlyList<string> needles)
    {
        // Blank text never matches, and comparisons are ordinal and case-insensitive.
        return !string.IsNullOrWhiteSpace(text) &&
               needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }
}
