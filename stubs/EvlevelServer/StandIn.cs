// Stand-in for the Evlevel service: the host, bearer auth and the error envelope.
using System.Text.Json.Serialization;
using Evlevel.Core;

namespace Evlevel.Server;

/// A refusal with the status and message the client shows: {"message": "..."}.
public sealed class Fail(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public static partial class StandIn
{
    /// The app on the given arguments (--urls says where it listens); tests pass their own store.
    public static WebApplication Create(string[] args, Store? store = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        var app = builder.Build();
        store ??= Store.Seeded();
        var hub = new Hub();
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            try
            {
                var path = ctx.Request.Path.Value ?? "";
                if (path.StartsWith("/api/") && path != "/api/auth/desktop/token")
                {
                    var header = ctx.Request.Headers.Authorization.ToString();
                    var token = header.StartsWith("Bearer ") ? header[7..] : "";
                    if (store.UserByToken(token) is not { } me) throw new Fail(401, "Your session has ended. Please sign in again.");
                    ctx.Items["me"] = me;
                }
                await next();
            }
            catch (Fail f) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = f.Status;
                await ctx.Response.WriteAsJsonAsync(new { message = f.Message });
            }
        });
        MapSession(app, store, hub);
        MapChat(app, store, hub);
        MapBoards(app, store, hub);
        return app;
    }

    /// The signed-in user of an /api request.
    public static string Me(this HttpContext ctx) => (string)ctx.Items["me"]!;

    /// A JSON request body, or an empty object when there is none.
    public static async Task<System.Text.Json.JsonElement> Body(this HttpRequest req)
    {
        if (req.ContentLength is 0 or null && !req.Headers.TransferEncoding.Any()) return Empty;
        try { return await req.ReadFromJsonAsync<System.Text.Json.JsonElement>(); }
        catch (System.Text.Json.JsonException) { throw new Fail(400, "The request body is not valid JSON."); }
    }

    private static readonly System.Text.Json.JsonElement Empty = System.Text.Json.JsonDocument.Parse("{}").RootElement;

    static partial void MapSession(WebApplication app, Store store, Hub hub);
    static partial void MapChat(WebApplication app, Store store, Hub hub);
    static partial void MapBoards(WebApplication app, Store store, Hub hub);
}
