using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evlevel.Core;

/// <summary>The wire format: camelCase JSON, enums as names, nulls left out unless KeepNulls is used.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// Same as Options, but null members are written, for bodies where null means "clear".
    public static readonly JsonSerializerOptions KeepNulls = new(Options) { DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    /// Serializes by the runtime type, so anonymous objects keep their members.
    public static string Write(object? value) => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);

    /// A date as JavaScript's toISOString writes it: UTC with milliseconds.
    public static string Iso(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'", CultureInfo.InvariantCulture);

    /// An unusable payload gives default instead of throwing, so a bad event is just ignored.
    public static T? Parse<T>(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Undefined) return default;
        try { return e.Deserialize<T>(Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { return default; }
    }
}

/// <summary>Status -1: the server can't be reached; 0: its answer is unusable; otherwise the HTTP status.</summary>
public sealed class ApiException : Exception
{
    public int Status { get; }
    public ApiException(int status, string message) : base(message) { Status = status; }
}
