/*
 * Keeps the latest live snapshot built from the collector's response bodies, along with timestamps
 * of the last activity of each kind. AcceptPayload writes all of this state. A body without a
 * numeric errcode is ignored apart from the activity stamp. A non-zero errcode adds to the run of
 * invalid-session bodies, while zero resets that run and merges the body's live, comments and
 * gifts sections into the snapshot.
 */
using System.Text.Json;
using static ZalvoBex.Windows.JsonFields;

namespace ZalvoBex.Windows;

internal sealed record WeChatLiveComment(string UserName, string Content, long TimestampMs);

internal sealed record WeChatLiveGift(string UserName, string GiftName, int Count, long TimestampMs);

/// <summary>
/// The counts come from the live section, while the comment and gift lists are replaced whole by
/// the latest body that carries them.
/// </summary>
internal sealed record WeChatLiveSnapshot(bool IsLiving, int Viewers, int CumulativeViewers, int CumulativeComments, long Heat,
    IReadOnlyList<WeChatLiveComment> Comments, IReadOnlyList<WeChatLiveGift> Gifts);

/// <summary>
/// What the collector page's responses said: the live snapshot, activity stamps and how many
/// responses in a row reported a lost session. The WebView side is in WeChatAssistantView.WebView.cs.
/// </summary>
internal sealed partial class WeChatAssistantView
{
    public long CreatedAtMs { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public long LastDashboardActivityAtMs { get; private set; }
    public long LastMessageActivityAtMs { get; private set; }
    public long LastCollectorActivityAtMs { get; private set; }
    public long LastCollectorSnapshotAtMs { get; private set; }
    public int ConsecutiveInvalidSessionPayloads { get; private set; }
    /// <summary>
    /// Three non-zero errcode bodies in a row mark the session as likely invalid. One zero errcode
    /// resets the run, while bodies without an errcode neither add to it nor reset it.
    /// </summary>
    public bool CollectorSessionLikelyInvalid => ConsecutiveInvalidSessionPayloads >= 3;
    public WeChatLiveSnapshot? CurrentSnapshot { get; private set; }

    /// <summary>
    /// Takes one JSON response body; true when it updated CurrentSnapshot. Parts a body leaves
    /// out keep their previous values.
    /// </summary>
    public bool AcceptPayload(JsonElement body, long nowMs)
    {
        // This is stamped for every body, even one ignored below.
        LastCollectorActivityAtMs = nowMs;
        if (Field(body, "errcode") is not { ValueKind: JsonValueKind.Number } errcode) return false;
        if (errcode.GetInt32() != 0)
        {
            ConsecutiveInvalidSessionPayloads++;
            return false;
        }
        ConsecutiveInvalidSessionPayloads = 0;
        // The first accepted body starts from an empty, not-live snapshot with all counts at zero.
        var snapshot = CurrentSnapshot ?? new WeChatLiveSnapshot(false, 0, 0, 0, 0, [], []);
        if (Field(body, "live") is { ValueKind: JsonValueKind.Object } live)
        {
            // All five live fields are replaced together whenever a live object is present.
            snapshot = snapshot with
            {
                IsLiving = Flag(live, "is_living"),
                Viewers = (int)Number(live, "viewers"),
                CumulativeViewers = (int)Number(live, "cumulative_viewers"),
                CumulativeComments = (int)Number(live, "cumulative_comments"),
                Heat = (long)Number(live, "heat")
            };
            LastDashboardActivityAtMs = nowMs;
        }
        if (Field(body, "comments") is { ValueKind: JsonValueKind.Array } comments)
        {
            // Comments replace the previous list rather than being appended, so an empty array
            // clears it.
            snapshot = snapshot with
            {
                Comments = comments.EnumerateArray()
                    .Select(item => new WeChatLiveComment(Text(item, "user_name"), Text(item, "content"), (long)Number(item, "timestamp_ms")))
                    .ToArray()
            };
            // Comments and gifts share one message-activity stamp.
            LastMessageActivityAtMs = nowMs;
        }
        if (Field(body, "gifts") is { ValueKind: JsonValueKind.Array } gifts)
        {
            snapshot = snapshot with
            {
                Gifts = gifts.EnumerateArray()
                    .Select(item => new WeChatLiveGift(Text(item, "user_name"), Text(item, "gift_name"), (int)Number(item, "count"), (long)Number(item, "timestamp_ms")))
                    .ToArray()
            };
            LastMessageActivityAtMs = nowMs;
        }
        // The snapshot is stored even when the body carried none of the three sections, which
        // still refreshes LastCollectorSnapshotAtMs.
        CurrentSnapshot = snapshot;
        LastCollectorSnapshotAtMs = nowMs;
        return true;
    }
}
