/*
 * Verifies how free-text answers map onto fixed persona, stage and goal labels: each row pairs
 * input text with the expected label, and blank or unmatched text is expected to fall back to a
 * default label.
 */
using ZalvoBex.Windows;

namespace ZalvoBex.Tests;

public class AnchorPersonaCatalogTests
{
    [Theory]
    [InlineData("清冷回撩 元气带动", "元气带动")]
    [InlineData("我比较傲娇", "嘴硬心软")]
    [InlineData("外冷内热的甜妹", "甜酷反差")]
    [InlineData("", "温柔走心")]
    [InlineData("说不清", "温柔走心")]
    public void PersonaTakesOneLabelOrFallsBack(string text, string expected) =>
        Assert.Equal(expected, AnchorPersonaCatalog.NormalizePersonaSelection(text));

    /// <summary>
    /// The label and the code are checked on the same text, so the two mappings are expected to
    /// agree row by row.
    /// </summary>
    [Theory]
    [InlineData("新人会播", "新手期", "novice")]
    [InlineData("不会播", "新手期", "novice")]
    [InlineData("老主播", "成熟期", "advanced")]
    [InlineData("有固定粉", "稳定期", "stable")]
    [InlineData("", "成长期", "growth")]
    public void StageAndCodeFollowCheckOrder(string text, string label, string code)
    {
        Assert.Equal(label, AnchorPersonaCatalog.NormalizeStageLabel(text));
        Assert.Equal(code, AnchorPersonaCatalog.StageCode(text));
    }

    [Theory]
    [InlineData("控制节奏、强化人设、提升留人", "强化人设、提升留人")]
    [InlineData("想多收礼，还要涨粉", "自然承接礼物、提升留人")]
    [InlineData("识别并经营高潜粉丝", "经营高潜粉丝")]
    [InlineData("PK 站队与上票节点", "PK站队上票")]
    [InlineData("随便", "少打扰高命中")]
    public void GoalsKeepAtMostTwoOrFallBack(string text, string expected) =>
        Assert.Equal(expected, AnchorPersonaCatalog.NormalizeGoalSelection(text));
}
