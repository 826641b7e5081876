/*
 * Drives the WeChat assistant view with collector JSON payloads and verifies the live snapshot it
 * builds and the activity timestamp it records for each kind of payload. It also checks when the
 * view decides that the collector session is likely invalid.
 */
using System.Text.Json;
using ZalvoBex.Windows;

namespace ZalvoBex.Tests;

public class LiveRoomTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void CollectorPayloadsUpdateSnapshotAndStamps()
    {
        var view = new WeChatAssistantView();
        // A payload with none of the known fields is expected to be rejected but still stamped as
        // collector activity, with the snapshot stamp left at 0.
        Assert.False(view.AcceptPayload(Json("""{"items": []}"""), 1000));
        Assert.Equal((1000L, 0L), (view.LastCollectorActivityAtMs, view.LastCollectorSnapshotAtMs));

        // The live figures and the messages arrive in separate payloads and are expected to be
        // merged into one snapshot: the dashboard is stamped 2000, and the messages and snapshot
        // 3000.
        Assert.True(view.AcceptPayload(Json("""{"errcode": 0, "live": {"is_living": true, "viewers": 12, "cumulative_viewers": 40, "cumulative_comments": 9, "heat": 300}}"""), 2000));
        Assert.True(view.AcceptPayload(Json("""{"errcode": 0, "comments": [{"user_name": "小美", "content": "你好", "timestamp_ms": 1500}], "gifts": [{"user_name": "阿强", "gift_name": "玫瑰", "count": 2}]}"""), 3000));
        var snapshot = view.CurrentSnapshot!;
        Assert.Equal((true, 12, 40, 9, 300L), (snapshot.IsLiving, snapshot.Viewers, snapshot.CumulativeViewers, snapshot.CumulativeComments, snapshot.Heat));
        Assert.Equal(new WeChatLiveComment("小美", "你好", 1500), Assert.Single(snapshot.Comments));
        Assert.Equal(2, Assert.Single(snapshot.Gifts).Count);
        Assert.Equal((2000L, 3000L, 3000L), (view.LastDashboardActivityAtMs, view.LastMessageActivityAtMs, view.LastCollectorSnapshotAtMs));
    }

    [Fact]
    public void ThreeInvalidSessionsInARowMarkSessionLost()
    {
        var view = new WeChatAssistantView();
        var invalid = Json("""{"errcode": -401}""");
        view.AcceptPayload(invalid, 1);
        view.AcceptPayload(invalid, 2);
        Assert.False(view.CollectorSessionLikelyInvalid);
        // A valid payload resets the count, so the flag is expected only after three invalid
        // payloads in a row, the sixth call here.
        view.AcceptPayload(Json("""{"errcode": 0}"""), 3);
        view.AcceptPayload(invalid, 4);
        view.AcceptPayload(invalid, 5);
        Assert.False(view.CollectorSessionLikelyInvalid);
        Assert.False(view.AcceptPayload(invalid, 6));
        Assert.True(view.CollectorSessionLikelyInvalid);
        Assert.Equal(3, view.ConsecutiveInvalidSessionPayloads);
    }
}
