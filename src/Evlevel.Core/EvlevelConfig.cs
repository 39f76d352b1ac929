/*
 * Holds the three base URLs the client uses and starts from the Production set. Environment
 * variables can replace each URL on its own, and every endpoint and SocketUrl is resolved against
 * these bases.
 */
using System;
using System.Collections.Generic;

namespace Evlevel.Core;

public sealed record EvlevelConfig(Uri ApiBase, Uri WebApp, Uri ChatApp)
{
    public static readonly EvlevelConfig Production = new(
        new Uri("https://api.service.example/api/"),
        new Uri("https://app.service.example/"),
        new Uri("https://chat.service.example/"));

    public static EvlevelConfig FromEnvironment(IDictionary<string, string>? env = null)
    {
        // If a variable is unset, blank or fails to parse, that URL keeps its Production value.
        var c = Production;
        if (Parse(Get("EVLEVEL_API_URL")) is { } a) c = c with { ApiBase = a };
        if (Parse(Get("EVLEVEL_WEB_URL")) is { } w) c = c with { WebApp = w };
        if (Parse(Get("EVLEVEL_CHAT_URL")) is { } ch) c = c with { ChatApp = ch };
        return c;

        // When a dictionary is passed, only it is read, never the process environment.
        string? Get(string k) => env is null ? Environment.GetEnvironmentVariable(k) : (env.TryGetValue(k, out var v) ? v : null);
    }

    static Uri? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (!s.EndsWith('/')) s += "/";
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
        return u;
    }

    /// <summary>ws(s)://host/socket.io/?EIO=4&amp;transport=websocket (derived from ApiBase).</summary>
    public Uri SocketUrl
    {
        get
        {
            var b = new UriBuilder(ApiBase)
            {
                Scheme = ApiBase.Scheme == "http" ? "ws" : "wss",
                Path = "/socket.io/",
                Query = "EIO=4&transport=websocket"
            };
            // Port -1 means the scheme's default, so 80 and 443 are left out of the socket URL.
            if (b.Port is 80 or 443) b.Port = -1;
            return b.Uri;
        }
    }

    /// <summary>
    /// A leading slash would replace the base path, so "/users" is trimmed to stay under "api/".
    /// </summary>
    public Uri Api(string path) => new(ApiBase, path.TrimStart('/'));
    public Uri Web(string path) => new(WebApp, path.TrimStart('/'));
    public Uri Chat(string path) => new(ChatApp, path.TrimStart('/'));
}
