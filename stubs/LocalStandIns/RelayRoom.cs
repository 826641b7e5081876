// Part of the stand-in for the outside coach relay: the room state it keeps in memory.
namespace LocalStandIns;

public sealed record LiveComment(string UserName, string Content, long TimestampMs);

public sealed record LiveGift(string UserName, string GiftName, int Count, long TimestampMs);

public sealed record LiveSnapshot(bool IsLiving, int Viewers, int CumulativeViewers, int CumulativeComments, long Heat,
    List<LiveComment>? Comments, List<LiveGift>? Gifts);

public sealed record ReminderDirection(string DirectionType, string Reason, string ActionText, string ExampleText, int Rank);

public sealed record Reminder(string ReminderId, string EventId, string TargetAudienceId, string EventType, int Priority,
    long CreatedAtMs, long ExpiresAtMs, string MainText, string CharacterState, List<ReminderDirection> Directions, int Version, string Phase);

/// <summary>
/// One room's live data as posted by the app, and everything the relay derives from it.
/// </summary>
public sealed class RelayRoom(string name)
{
    private const long ReminderLifetimeMs = 60_000;
    private static readonly string[] QuestionMarks = ["?", "？", "吗", "怎么", "多少", "什么", "哪"];
    private readonly object gate = new();
    private readonly Dictionary<string, LiveComment> comments = [];
    private readonly Dictionary<string, LiveGift> gifts = [];
    private readonly List<LiveComment> questions = [];
    private readonly List<Reminder> reminders = [];
    private readonly Dictionary<string, object> bigBoards = [];
    private readonly List<object> outcomes = [];
    private LiveSnapshot? snapshot;
    private int peakViewers;

    public object Accept(LiveSnapshot posted, long nowMs)
    {
        lock (gate)
        {
            snapshot = posted;
            peakViewers = Math.Max(peakViewers, posted.Viewers);
            foreach (var comment in posted.Comments ?? [])
            {
                if (!comments.TryAdd($"{comment.UserName}|{comment.Content}|{comment.TimestampMs}", comment)) continue;
                if (!QuestionMarks.Any(comment.Content.Contains)) continue;
                questions.Add(comment);
                reminders.Add(NewReminder("high_value_question", 78, nowMs, comment.UserName, $"{comment.UserName} 提问：{comment.Content}",
                    new("one_to_one", "观众主动提问，点名回答最能留住他", $"点名回答 {comment.UserName}", $"@{comment.UserName} 这个问题问得好，我认真回答你", 1)));
            }
            foreach (var gift in posted.Gifts ?? [])
            {
                if (!gifts.TryAdd($"{gift.UserName}|{gift.GiftName}|{gift.TimestampMs}", gift)) continue;
                reminders.Add(NewReminder("gift_support", 90, nowMs, gift.UserName, $"{gift.UserName} 送出 {gift.GiftName}×{gift.Count}",
                    new("one_to_one", "礼物刚到，及时感谢让支持被看见", $"感谢 {gift.UserName}", $"谢谢 {gift.UserName} 的{gift.GiftName}，太暖了！", 1)));
            }
            return new { accepted = true, comments = comments.Count, gifts = gifts.Count, reminders = reminders.Count };
        }
    }

    public Reminder? LatestReminder(long nowMs)
    {
        lock (gate) return reminders.LastOrDefault(reminder => reminder.ExpiresAtMs > nowMs);
    }

    public object RequestBigBoard(string requestId, long nowMs)
    {
        lock (gate)
        {
            bigBoards[requestId] = snapshot is null
                ? new { requestId, status = "error", error = "no_live_data", updatedAtMs = nowMs }
                : new { requestId, status = "ready", updatedAtMs = nowMs, report = Report() };
            return new { accepted = true, requestId };
        }
    }

    public object? BigBoard(string requestId)
    {
        lock (gate) return bigBoards.GetValueOrDefault(requestId);
    }

    public object? PostLiveCoach()
    {
        lock (gate)
        {
            if (snapshot is null) return null;
            var giftTotal = gifts.Values.Sum(gift => gift.Count);
            return new
            {
                room = name,
                summary = $"本场峰值在线 {peakViewers} 人，共 {comments.Count} 条评论、{questions.Count} 个提问、{giftTotal} 份礼物。",
                peakViewers,
                totalComments = comments.Count,
                totalQuestions = questions.Count,
                totalGifts = giftTotal,
                questions = questions.TakeLast(5).Select(question => new { question.UserName, question.Content }),
                topSupporters = TopSupporters().Take(3).Select(supporter => new { userName = supporter.Key, giftCount = supporter.Value }),
                opener = Opener(),
                outcomes
            };
        }
    }

    public object RefineOpener(string? opener, string? style)
    {
        string text;
        lock (gate) text = string.IsNullOrWhiteSpace(opener) ? Opener() : opener.Trim();
        var body = text.TrimEnd('。', '！', '!', '，', ',');
        var refined = style switch
        {
            "warm" => $"{body}，见到你们真好～",
            "energetic" => $"{body}！今天也要一起嗨起来！",
            "short" => text.Split(['。', '！', '!', '？', '?'], StringSplitOptions.RemoveEmptyEntries)[0] + "！",
            _ => text
        };
        return new { opener = refined, style = style ?? "" };
    }

    public object RecordOutcome(string? opener, string? outcome, long nowMs)
    {
        lock (gate)
        {
            outcomes.Add(new { opener = opener ?? "", outcome = outcome ?? "", recordedAtMs = nowMs });
            return new { recorded = outcomes.Count };
        }
    }

    private object Report()
    {
        var giftTotal = gifts.Values.Sum(gift => gift.Count);
        var lastQuestion = questions.LastOrDefault();
        var topSupporter = TopSupporters().Select(supporter => supporter.Key).FirstOrDefault();
        return new
        {
            viewers = snapshot!.Viewers,
            peakViewers,
            heat = snapshot.Heat,
            commentCount = comments.Count,
            questionCount = questions.Count,
            giftCount = giftTotal,
            overlaySummary = $"在线 {snapshot.Viewers} 人 · 评论 {comments.Count} 条 · 礼物 {giftTotal} 份",
            overlayAction = lastQuestion is not null
                ? $"先回答 {lastQuestion.UserName} 的提问"
                : topSupporter is not null ? $"感谢 {topSupporter} 的支持" : "抛一个话题，邀请观众在评论区回答"
        };
    }

    private IEnumerable<KeyValuePair<string, int>> TopSupporters() => gifts.Values
        .GroupBy(gift => gift.UserName)
        .Select(group => KeyValuePair.Create(group.Key, group.Sum(gift => gift.Count)))
        .OrderByDescending(supporter => supporter.Value);

    private string Opener()
    {
        var topSupporter = TopSupporters().Select(supporter => supporter.Key).FirstOrDefault();
        var question = questions.LastOrDefault();
        var thanks = topSupporter is null ? "欢迎来到直播间！" : $"欢迎回来！先感谢 {topSupporter} 上一场的支持，";
        return question is null ? $"{thanks}今天想聊什么，评论区告诉我。" : $"{thanks}上次 {question.UserName} 问的“{question.Content}”，今天先来回答。";
    }

    private Reminder NewReminder(string eventType, int priority, long nowMs, string audience, string mainText, ReminderDirection direction)
    {
        var id = $"{name}-{reminders.Count + 1}";
        return new Reminder(id, $"event-{id}", audience, eventType, priority, nowMs, nowMs + ReminderLifetimeMs, mainText, "remind", [direction], 1, "combined");
    }
}
