using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Evlevel.Core;

/// <summary>
/// The HTTP client — endpoints, JSON envelope and session rules.
/// </summary>
public sealed partial class ApiClient
{
    /// <summary>
    /// Shared by every JSON call, with a 30-second timeout; uploads use their own client with a
    /// longer one.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Volatile so a token set on one thread is seen by requests started on another without a lock.
    /// </summary>
    private volatile string? token;

    public EvlevelConfig Config { get; }

    /// <summary>
    /// Fired when the server rejects our token with 401: the cached profile is stale
    /// and the session is gone. Never fires for requests sent with auth:false,
    /// so a failed sign-in can't sign out an existing one.
    /// </summary>
    public event Action? Unauthorized;

    /// <summary>
    /// A custom handler lets tests stub the network; without one a plain HttpClient is created.
    /// </summary>
    public ApiClient(EvlevelConfig config, string? token = null, HttpMessageHandler? handler = null)
    {
        Config = config;
        this.token = token;
        http = handler is null
            ? new HttpClient()
            : new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(30);
    }

    public string? Token { get => token; set => token = value; }

    /// <summary>JSON request → typed result. Empty body yields a default-constructed T.</summary>
    public async Task<T> Request<T>(
        HttpMethod method,
        string path,
        object? body = null,
        IDictionary<string, string>? query = null,
        bool auth = true,
        CancellationToken ct = default)
    {
        // Errors and the Unauthorized event are raised inside Raw, so reaching this point means a
        // success status.
        var text = await Raw(method, path, body, query, auth, ct);
        // Empty skips parsing entirely, so any body, even non-JSON, is accepted for it.
        if (typeof(T) == typeof(Empty)) return (T)(object)new Empty();
        try
        {
            // An empty body is parsed as "{}", so an object T comes back default-constructed
            // rather than null; a list T on an empty body still fails and surfaces as
            // ApiException(0).
            return JsonSerializer.Deserialize<T>(string.IsNullOrEmpty(text) ? "{}" : text, Json.Options)!;
        }
        catch (JsonException ex)
        {
            // A reverse proxy returning HTML at 200, or a record that no longer
            // matches its contract, must surface as an error — never as an empty
            // list that masquerades as "nothing here".
            throw new ApiException(0, $"Unexpected response from Evlevel ({path}): {ex.Message}");
        }
    }

    /// <summary>
    /// Same endpoint as Card, but read into the lighter chat summary shape.
    /// </summary>
    public Task<ChatCardSummary> ChatCard(string id) =>
        Request<ChatCardSummary>(HttpMethod.Get, $"cards/{Uri.EscapeDataString(id)}");

    public Task<ChatTaskBoard> ChatTaskBoardLists(string boardId) =>
        Request<ChatTaskBoard>(HttpMethod.Get, $"boards/{Uri.EscapeDataString(boardId)}");

    /// <summary>Request where the response body is irrelevant.</summary>
    public Task Send(HttpMethod method, string path, object? body = null,
        IDictionary<string, string>? query = null, CancellationToken ct = default)
        => Raw(method, path, body, query, true, ct);

    private async Task<string> Raw(HttpMethod method, string path, object? body,
        IDictionary<string, string>? query, bool auth, CancellationToken ct)
    {
        // Query keys are sorted so the same dictionary always builds the same URL, whatever its
        // insertion order.
        var url = Config.Api(path).ToString();
        if (query is { Count: > 0 })
        {
            var qs = string.Join("&", query
                .OrderBy(k => k.Key)
                .Select(k => $"{Uri.EscapeDataString(k.Key)}={Uri.EscapeDataString(k.Value)}"));
            url += "?" + qs;
        }

        using var req = new HttpRequestMessage(method, url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The token is attached only when auth is true and one is set; a null token sends the
        // request anonymously instead of failing here.
        if (auth && token is { } t) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        if (body is not null)
        {
            // A string body is taken as JSON that is already serialized and sent as is; anything
            // else goes through Json.Write.
            var json = body is string s ? s : Json.Write(body);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A timeout also arrives as TaskCanceledException; only a cancellation the caller
            // asked for is rethrown, while a timeout becomes the "can't reach" error with status
            // -1.
            if (ct.IsCancellationRequested) throw;
            throw new ApiException(-1, "Can’t reach Evlevel. Check your connection.");
        }

        using (resp)
        {
            // The body is read before the status check because error responses carry the message
            // that MessageFrom extracts.
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var status = (int)resp.StatusCode;
                // The event fires before the throw, so handlers run even when the caller catches
                // the exception.
                if (status == 401 && auth) Unauthorized?.Invoke();
                throw new ApiException(status, MessageFrom(text) ?? Fallback(status));
            }
            return text;
        }
    }

    /// <summary>Streams <paramref name="data"/> to a pre-signed URL with a PUT, reporting progress.</summary>
    public async Task Upload(Stream data, long length, Uri url, IDictionary<string, string> headers,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The length is reported up front through TryComputeLength, so the PUT sends
        // Content-Length rather than chunked encoding.
        using var content = new ProgressContent(data, length, progress);
        foreach (var (name, value) in headers)
            content.Headers.TryAddWithoutValidation(name, value);

        using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
        // A separate client with a 10-minute timeout; the shared client's 30 seconds would cut off
        // large files.
        using var upload = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var resp = await upload.SendAsync(req, ct);
        // No body is parsed here: the target is a pre-signed storage URL, not the Evlevel API
        // envelope.
        if (!resp.IsSuccessStatusCode)
            throw new ApiException((int)resp.StatusCode, $"Upload failed ({(int)resp.StatusCode}).");
    }

    /// <summary>The server's envelope always says why: {"message": "…"} or {"message":["a","b"]}.</summary>
    internal static string? MessageFrom(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("message", out var m)) return null;

            // For an array only the first entry is shown, e.g. ["a","b"] yields "a"; an empty
            // array or a non-string value yields null and the status fallback is used.
            return m.ValueKind switch
            {
                JsonValueKind.String => m.GetString(),
                JsonValueKind.Array when m.GetArrayLength() > 0 => m[0].GetString(),
                _ => null,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Status-code fallbacks.</summary>
    internal static string Fallback(int status) => status switch
    {
        401 => "Your session has ended. Please sign in again.",
        403 => "You don’t have access to this.",
        404 => "Not found. It may have been deleted.",
        429 => "Too many requests. Please wait a moment.",
        _ => $"Something went wrong ({status}).",
    };

    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream source;
        private readonly long length;
        private readonly IProgress<double>? progress;

        public ProgressContent(Stream source, long length, IProgress<double>? progress)
        {
            this.source = source;
            this.length = length;
            this.progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[81920];
            long sent = 0;
            int n;
            while ((n = await source.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, n));
                sent += n;
                // Progress is a fraction from 0 to 1: 81920 of 163840 bytes reports 0.5; a length
                // of 0 always reports 0 to avoid dividing by zero.
                progress?.Report(length > 0 ? (double)sent / length : 0d);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = this.length;
            return true;
        }
    }
}
