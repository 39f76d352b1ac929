// Stand-in for the Evlevel service: the locked call and reading fields of the JSON bodies the app sends.
using System.Globalization;
using System.Text.Json;
using Evlevel.Core;

namespace Evlevel.Server;

/// What the routes share: the locked call and reading fields of the JSON bodies the app sends.
public static class RequestJson
{
    /// Runs a handler under the store's lock with the signed-in user and the JSON body, and serializes
    /// its result with the Core's JSON options before the lock is let go; null answers 204.
    public static async Task Run(HttpContext ctx, Store store, Func<string, JsonElement, object?> handler)
    {
        var body = await ctx.Request.Body();
        IResult result;
        lock (store.Gate)
        {
            result = handler(ctx.Me(), body) switch
            {
                null => Results.NoContent(),
                IResult r => r,
                var x => Results.Text(Json.Write(x), "application/json"),
            };
        }
        await result.ExecuteAsync(ctx);
    }

    /// The literal JSON null, for "there is none".
    public static readonly IResult Null = Results.Text("null", "application/json");

    public static bool Has(JsonElement b, string key) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out _);

    private static JsonElement? Get(JsonElement b, string key) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    public static string? Str(JsonElement b, string key) => Get(b, key) is { } v
        ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;

    /// A field that must be non-blank text; 400 otherwise.
    public static string Need(JsonElement b, string key) =>
        Str(b, key) is { } s && s.Trim().Length > 0 ? s.Trim() : throw new Fail(400, $"{key} is required.");

    public static int? Int(JsonElement b, string key) => Get(b, key) is not { } v ? null
        : v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) || int.TryParse(Str(b, key), out n) ? n
        : throw new Fail(400, $"{key} must be a whole number.");

    public static bool Flag(JsonElement b, string key) => Bool(b, key) == true;

    public static List<string> Strs(JsonElement b, string key) => Get(b, key) is { ValueKind: JsonValueKind.Array } v
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList() : [];

    public static long? Long(JsonElement b, string key) => Get(b, key) is not { } v ? null
        : v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : throw new Fail(400, $"{key} must be a whole number.");

    public static bool? Bool(JsonElement b, string key) => Get(b, key) is not { } v ? null
        : v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : throw new Fail(400, $"{key} must be true or false.");

    public static DateTimeOffset? Date(JsonElement b, string key) => Str(b, key) is not { } s ? null
        : DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d
        : throw new Fail(400, $"{key} is not a date.");
}
