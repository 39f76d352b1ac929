// Stand-in for the Evlevel service: the desktop sign-in page and code exchange, the signed-in
// user, workspaces and members, notifications, and the file storage behind upload URLs.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Evlevel.Core;
using static Evlevel.Server.RequestJson;

namespace Evlevel.Server;

public static partial class StandIn
{
    static partial void MapSession(WebApplication app, Store store, Hub hub)
    {
        SessionRoutes.Map(app, store, hub);
        SocketEndpoint.Map(app, store, hub);
    }
}

internal static class SessionRoutes
{
    public static void Map(WebApplication app, Store store, Hub hub)
    {
        // The app opens this page in the browser; the form takes a seeded user's email and sends
        // the browser back to the app with a one-time code. No password: it is a stand-in.
        app.MapGet("/web/auth/desktop", (HttpContext ctx) => Page(ctx, store, null));
        app.MapPost("/web/auth/desktop", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var email = form["email"].ToString().Trim();
            string code;
            lock (store.Gate)
            {
                if (store.Users.Values.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) is not { } user)
                    return Page(ctx, store, $"No account uses {email}.");
                code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                store.SignInCodes[code] = (user.Id, form["code_challenge"].ToString());
            }
            var redirect = form["redirect_uri"].ToString() is { Length: > 0 } r ? r : "evlevel://auth";
            var link = $"{redirect}?code={code}&state={Uri.EscapeDataString(form["state"].ToString())}";
            ctx.Response.Headers.Location = link;
            return Results.Content($"<!doctype html><title>Evlevel</title><p>Signed in. <a href=\"{WebUtility.HtmlEncode(link)}\">Open Evlevel</a></p>",
                "text/html", Encoding.UTF8, 302);
        });

        app.MapPost("/api/auth/desktop/token", async (HttpContext ctx) =>
        {
            var b = await ctx.Request.Body();
            var code = Str(b, "code") ?? "";
            var verifier = Str(b, "verifier") ?? "";
            lock (store.Gate)
            {
                // The code is used up by any attempt, right or wrong.
                if (!store.SignInCodes.Remove(code, out var entry) ||
                    Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != entry.Challenge)
                    throw new Fail(400, "This sign-in link has expired. Try again.");
                return new SessionResponse { Token = store.IssueToken(entry.UserId), User = store.Users[entry.UserId] };
            }
        });

        app.MapGet("/api/auth/me", (HttpContext ctx) => { lock (store.Gate) return store.Users[ctx.Me()]; });

        app.MapGet("/api/workspaces", (HttpContext ctx) =>
        {
            lock (store.Gate) return store.Workspaces.Values.Where(w => store.IsMember(w.Id, ctx.Me())).ToList();
        });

        app.MapGet("/api/workspaces/{ws}/members", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                return store.Members[ws].ToList();
            }
        });

        // An existing account joins at once; any other address is kept as a pending invitation.
        app.MapPost("/api/workspaces/{ws}/members/invite", async (HttpContext ctx, string ws) =>
        {
            var email = Str(await ctx.Request.Body(), "email")?.Trim() ?? "";
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                if (store.Users.Values.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) is not { } user)
                {
                    if (!store.Invites.TryGetValue(ws, out var list)) store.Invites[ws] = list = [];
                    list.Add(email);
                    return new InviteResult { Added = false };
                }
                if (store.IsMember(ws, user.Id)) throw new Fail(409, $"{email} is already a member.");
                store.AddMember(ws, user.Id, "MEMBER");
                return new InviteResult { Added = true };
            }
        });

        app.MapGet("/api/notifications", (HttpContext ctx, int? limit) =>
        {
            lock (store.Gate) return Mine(store, ctx).Take(limit ?? 50).ToList();
        });

        app.MapPost("/api/notifications/read-all", (HttpContext ctx) =>
        {
            lock (store.Gate) foreach (var n in Mine(store, ctx)) n.IsRead = true;
        });

        app.MapPost("/api/notifications/{id}/read", (HttpContext ctx, string id) =>
        {
            lock (store.Gate) Notification(store, ctx, id).IsRead = true;
        });

        app.MapDelete("/api/notifications/{id}", (HttpContext ctx, string id) =>
        {
            lock (store.Gate) Mine(store, ctx).Remove(Notification(store, ctx, id));
        });

        // Upload URLs point here; GET needs no token, as files are fetched by plain URL.
        app.MapPut("/storage/{*key}", async (HttpContext ctx, string key) =>
        {
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            lock (store.Gate) store.Blobs[key] = (buffer.ToArray(), ctx.Request.ContentType ?? "application/octet-stream");
        });

        app.MapGet("/storage/{*key}", (string key) =>
        {
            lock (store.Gate)
                return store.Blobs.TryGetValue(key, out var f) ? Results.Bytes(f.Data, f.ContentType) : Results.NotFound();
        });
    }

    private static List<AppNotification> Mine(Store store, HttpContext ctx) =>
        store.Notifications.TryGetValue(ctx.Me(), out var list) ? list : store.Notifications[ctx.Me()] = [];

    private static AppNotification Notification(Store store, HttpContext ctx, string id) =>
        Mine(store, ctx).FirstOrDefault(n => n.Id == id) ?? throw new Fail(404, "Notification not found.");

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult Page(HttpContext ctx, Store store, string? error)
    {
        var q = ctx.Request.HasFormContentType ? ctx.Request.Form.ToDictionary(x => x.Key, x => x.Value.ToString())
            : ctx.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        string Hidden(string name) =>
            $"<input type=hidden name={name} value=\"{WebUtility.HtmlEncode(q.GetValueOrDefault(name) ?? "")}\">";
        string people;
        lock (store.Gate) people = string.Join(", ", store.Users.Values.Select(u => WebUtility.HtmlEncode(u.Email)));
        var html = $"""
            <!doctype html><title>Sign in to Evlevel</title>
            <h1>Sign in to Evlevel</h1>
            {(error is null ? "" : $"<p style=color:red>{WebUtility.HtmlEncode(error)}</p>")}
            <form method=post action="/web/auth/desktop">
            {Hidden("code_challenge")}{Hidden("state")}{Hidden("redirect_uri")}
            <label>Email <input name=email type=email autofocus></label> <button>Sign in</button>
            </form>
            <p>Stand-in accounts: {people}</p>
            """;
        return Results.Content(html, "text/html", Encoding.UTF8, error is null ? 200 : 400);
    }
}
