using System.Text.Json;

namespace Evlevel.Core;

/// A request body as JSON, where explicit nulls are sent rather than dropped.
/// Several endpoints treat absent as unchanged, null as cleared.
public sealed class JsonBody : Dictionary<string, object?>
{
    /// <summary>
    /// Serializes the current entries on each call, so later edits show up.
    /// </summary>
    public override string ToString() =>
        JsonSerializer.Serialize(this, Json.KeepNulls);
}

public sealed class Empty;
