namespace PiiGateway;

using System.Collections.Generic;

/// <summary>
/// What the gateway reports about the dictionary it received, taken from the response, so a caller can
/// find out whether entries were cut instead of assuming all of them were searched.
/// </summary>
public sealed class DictionaryReport
{
    /// <summary>Entries the request contained across all three lists.</summary>
    public int Entries { get; internal set; }

    /// <summary>The most that would have been used.</summary>
    public int Limit { get; internal set; }

    /// <summary>Whether a list was cut and entries left out.</summary>
    public bool Truncated { get; internal set; }

    /// <summary>How many entries were cut across all three lists.</summary>
    public int Dropped { get; internal set; }

    /// <summary>
    /// Returns null when the response has no dictionary block or its entry count is not a JSON
    /// number; the other three fields fall back to 0 or false.
    /// </summary>
    internal static DictionaryReport? From(IDictionary<string, object?>? body)
    {
        // The block is looked up under either of two keys, so a response using either spelling is
        // read.
        if (Json.Pick(body, "dictionary", "slownik") is not IDictionary<string, object?> block
            || !(block.TryGetValue("entries", out var entries) && entries is double count))
        {
            return null;
        }

        // JSON numbers arrive as doubles and are truncated to int; a reported 3.7 becomes 3.
        return new DictionaryReport
        {
            Entries = (int)count,
            Limit = block.TryGetValue("limit", out var limit) && limit is double l ? (int)l : 0,
            Truncated = block.TryGetValue("truncated", out var truncated) && truncated is true,
            Dropped = block.TryGetValue("dropped", out var dropped) && dropped is double d ? (int)d : 0,
        };
    }
}
