// Stand-in for the coach relay and the servers behind it. It keeps what the app and the live
// console post, in memory, and computes every answer from that: reminders from new questions
// and gifts, the big board, and the post-live coach. /api/account/* stands in for the account
// (licence) service and always refuses. /collector is a live console whose page polls
// /collector/data, fed by comments and gifts POSTed to /collector/comment and /collector/gift.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace LocalStandIns;

public static class RelayServer
{
    public static async Task<int> RunAsync(string[] args)
    {
        var keyIndex = Array.IndexOf(args, "--key");
        var key = keyIndex >= 0 && keyIndex + 1 < args.Length ? args[keyIndex + 1] : "";
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var rooms = new ConcurrentDictionary<string, RelayRoom>();
        var console = new LiveConsole();
        RelayRoom Room(string? room) => rooms.GetOrAdd(string.IsNullOrWhiteSpace(room) ? "demo" : room.Trim(), name => new RelayRoom(name));
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (key.Length > 0 && path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/account")
                && context.Request.Headers["X-Relay-Key"] != key)
            {
                await Results.Json(new { error = "relay_key_invalid" }, statusCode: 401).ExecuteAsync(context);
                return;
            }
            await next();
        });

        app.MapGet("/health", () => new { status = "ok" });
        app.MapPost("/api/live/snapshot", (string? room, LiveSnapshot snapshot) => Room(room).Accept(snapshot, Now()));
        app.MapGet("/api/coach/latest", (string? room) => new { reminder = Room(room).LatestReminder(Now()) });
        app.MapPost("/api/big-board/request", (string? room, BigBoardRequest request) => Room(room).RequestBigBoard(request.RequestId, Now()));
        app.MapGet("/api/big-board/report/latest", (string? room, [FromQuery(Name = "request_id")] string? requestId) =>
            new { snapshot = Room(room).BigBoard(requestId ?? "") });
        app.MapGet("/api/post-live/coach", (string? room) => Room(room).PostLiveCoach() is { } coach
            ? Results.Json(coach)
            : Results.Json(new { error = "no_live_data" }, statusCode: 404));
        app.MapPost("/api/post-live/opener/refine", (OpenerRequest request) => Room(request.Room).RefineOpener(request.Opener, request.Style));
        app.MapPost("/api/post-live/outcome", (OutcomeRequest request) => Room(request.Room).RecordOutcome(request.Opener, request.Outcome, Now()));
        app.Map("/api/account/{**rest}", () => Results.Json(new { error = "账号服务暂不可用，无法激活" }, statusCode: 403));

        app.MapGet("/collector", () => Results.Content(LiveConsole.Page, "text/html; charset=utf-8"));
        app.MapGet("/collector/data", () => console.Data());
        app.MapPost("/collector/comment", (ConsoleComment comment) => console.AddComment(comment, Now()));
        app.MapPost("/collector/gift", (ConsoleGift gift) => console.AddGift(gift, Now()));

        await app.RunAsync();
        return 0;
    }
}

public sealed record BigBoardRequest(string Room, string RequestId, long RequestedAtMs);

public sealed record OpenerRequest(string? Room, string? Opener, string? Style);

public sealed record OutcomeRequest(string? Room, string? Opener, string? Outcome);
