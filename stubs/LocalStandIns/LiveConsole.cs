// Part of the stand-in for the outside live console: the comments and gifts it shows on /collector.
namespace LocalStandIns;

public sealed record ConsoleComment(string? UserName, string? Content);

public sealed record ConsoleGift(string? UserName, string? GiftName, int? Count);

/// <summary>
/// The live console stand-in: comments and gifts posted to it, served the way the collector
/// reads a live room.
/// </summary>
public sealed class LiveConsole
{
    private readonly object gate = new();
    private readonly List<LiveComment> comments = [];
    private readonly List<LiveGift> gifts = [];
    private readonly HashSet<string> viewers = [];

    public object AddComment(ConsoleComment comment, long nowMs)
    {
        lock (gate)
        {
            var user = string.IsNullOrWhiteSpace(comment.UserName) ? "观众" : comment.UserName.Trim();
            comments.Add(new LiveComment(user, comment.Content?.Trim() ?? "", nowMs));
            viewers.Add(user);
            return new { comments = comments.Count };
        }
    }

    public object AddGift(ConsoleGift gift, long nowMs)
    {
        lock (gate)
        {
            var user = string.IsNullOrWhiteSpace(gift.UserName) ? "观众" : gift.UserName.Trim();
            gifts.Add(new LiveGift(user, string.IsNullOrWhiteSpace(gift.GiftName) ? "小心心" : gift.GiftName.Trim(), Math.Max(gift.Count ?? 1, 1), nowMs));
            viewers.Add(user);
            return new { gifts = gifts.Count };
        }
    }

    public object Data()
    {
        lock (gate)
        {
            return new
            {
                errcode = 0,
                live = new
                {
                    isLiving = comments.Count + gifts.Count > 0,
                    viewers = viewers.Count,
                    cumulativeViewers = viewers.Count,
                    cumulativeComments = comments.Count,
                    heat = comments.Count + gifts.Sum(gift => gift.Count) * 10
                },
                comments = comments.TakeLast(50).ToArray(),
                gifts = gifts.TakeLast(50).ToArray()
            };
        }
    }

    public const string Page = """
        <!doctype html>
        <html lang="zh-CN">
        <head><meta charset="utf-8"><title>直播控制台（本地替身）</title></head>
        <body style="font: 14px system-ui, sans-serif">
        <h3>直播控制台（本地替身）</h3>
        <p id="live">等待数据…</p>
        <form id="comment"><input name="user_name" placeholder="昵称"><input name="content" placeholder="评论"><button>发评论</button></form>
        <form id="gift"><input name="user_name" placeholder="昵称"><input name="gift_name" placeholder="礼物"><input name="count" type="number" value="1"><button>送礼物</button></form>
        <ul id="comments"></ul>
        <script>
          const send = (path, form) => {
            const body = Object.fromEntries(new FormData(form));
            if (body.count) body.count = Number(body.count);
            return fetch(path, { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(body) });
          };
          document.getElementById("comment").onsubmit = e => { e.preventDefault(); send("/collector/comment", e.target); };
          document.getElementById("gift").onsubmit = e => { e.preventDefault(); send("/collector/gift", e.target); };
          const poll = async () => {
            const data = await (await fetch("/collector/data")).json();
            document.getElementById("live").textContent =
              `在线 ${data.live.viewers} · 评论 ${data.live.cumulative_comments} · 热度 ${data.live.heat}`;
            document.getElementById("comments").innerHTML = "";
            for (const c of data.comments.slice(-10)) {
              const li = document.createElement("li");
              li.textContent = `${c.user_name}：${c.content}`;
              document.getElementById("comments").append(li);
            }
          };
          setInterval(poll, 2000);
          poll();
        </script>
        </body>
        </html>
        """;
}
