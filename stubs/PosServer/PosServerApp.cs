// Stand-in for the POS web back end (https://pos.example in the program): it serves only what the
// program calls outside WebView2. Print-queue tokens, jobs and their event stream live in memory;
// the license endpoints always refuse, as a license server's stand-in must.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace PosServer;

public class PosState
{
    /// <summary>"METHOD path outlet-id" of each request answered, in order, for the tests to read.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    internal ConcurrentDictionary<string, bool> Tokens { get; } = new();
    internal List<JsonObject> Jobs { get; } = new();
    internal List<(string OutletId, Channel<string> Channel)> Subscribers { get; } = new();
    internal int NextJobId;
}

public static class PosServerApp
{
    /// <summary>Builds the stand-in; pass "--urls", "http://127.0.0.1:port" to choose its address.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<PosState>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<PosState>();

        app.Use(async (context, next) =>
        {
            state.Requests.Enqueue($"{context.Request.Method} {context.Request.Path} {context.Request.Headers["X-Outlet-Id"]}");
            await next();
        });

        app.MapPost("/print-server/token", () =>
        {
            var token = Guid.NewGuid().ToString("N");
            state.Tokens[token] = true;
            return Results.Json(new { token, expires_in = 604800 });
        });

        app.MapPost("/api/print-queue", async (HttpContext context) =>
        {
            if (!Authorized(context, state)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            if (body == null) return Results.BadRequest();
            var outletId = OutletId(context);
            JsonObject job;
            lock (state.Jobs)
            {
                job = new JsonObject
                {
                    ["id"] = ++state.NextJobId,
                    ["type"] = body["type"]?.GetValue<string>(),
                    ["print_data"] = body["print_data"]?.DeepClone(),
                    ["order_number"] = body["order_number"]?.GetValue<string>(),
                    ["retry_count"] = 0,
                    ["created_at"] = DateTime.UtcNow.ToString("o"),
                    ["outlet_id"] = outletId,
                    ["status"] = "pending",
                };
                state.Jobs.Add(job);
            }
            var json = job.ToJsonString();
            lock (state.Subscribers)
            {
                foreach (var subscriber in state.Subscribers.Where(s => s.OutletId == outletId))
                {
                    subscriber.Channel.Writer.TryWrite(json);
                }
            }
            return Results.Json(new { success = true, id = (int)job["id"]! });
        });

        app.MapGet("/api/print-queue/pending", (HttpContext context) =>
        {
            if (!Authorized(context, state)) return Results.Unauthorized();
            var outletId = OutletId(context);
            lock (state.Jobs)
            {
                var jobs = new JsonArray(state.Jobs
                    .Where(j => (string?)j["outlet_id"] == outletId && (string?)j["status"] == "pending")
                    .Select(j => (JsonNode)j.DeepClone())
                    .ToArray());
                return Results.Json(new JsonObject { ["success"] = true, ["jobs"] = jobs });
            }
        });

        app.MapPost("/api/print-queue/{id:int}/completed", (HttpContext context, int id) =>
            Report(context, state, id, "completed", null));

        app.MapPost("/api/print-queue/{id:int}/failed", async (HttpContext context, int id) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            return Report(context, state, id, "failed", body?["error"]?.GetValue<string>());
        });

        app.MapGet("/api/print-queue/events", async (HttpContext context) =>
        {
            if (!Authorized(context, state))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            var subscriber = (OutletId(context), Channel.CreateUnbounded<string>());
            lock (state.Subscribers) state.Subscribers.Add(subscriber);
            try
            {
                context.Response.ContentType = "text/event-stream";
                context.Response.Headers.CacheControl = "no-cache";
                await context.Response.WriteAsync(": connected\n\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                await foreach (var json in subscriber.Item2.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.WriteAsync($"data: {json}\n\n", context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
                // The client went away.
            }
            finally
            {
                lock (state.Subscribers) state.Subscribers.Remove(subscriber);
            }
        });

        app.MapPost("/api/license/activate", () => RefuseLicense());
        app.MapPost("/api/license/validate", () => RefuseLicense());

        return app;
    }

    private static IResult RefuseLicense() => Results.Json(
        new { valid = false, message = "License refused: this stand-in license server accepts no license key." },
        statusCode: StatusCodes.Status403Forbidden);

    private static string OutletId(HttpContext context) =>
        context.Request.Headers["X-Outlet-Id"].FirstOrDefault() ?? "1";

    private static bool Authorized(HttpContext context, PosState state)
    {
        var header = context.Request.Headers.Authorization.FirstOrDefault() ?? "";
        return header.StartsWith("Bearer ") && state.Tokens.ContainsKey(header["Bearer ".Length..]);
    }

    private static IResult Report(HttpContext context, PosState state, int id, string status, string? error)
    {
        if (!Authorized(context, state)) return Results.Unauthorized();
        lock (state.Jobs)
        {
            var job = state.Jobs.FirstOrDefault(j => (int)j["id"]! == id);
            if (job == null) return Results.NotFound(new { success = false });
            job["status"] = status;
            job["error"] = error;
        }
        return Results.Json(new { success = true });
    }
}
