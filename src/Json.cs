namespace PiiGateway;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// JSON in the shape the rest of the library reads it: an object is an
/// <c>IDictionary&lt;string, object?&gt;</c>, a number a <c>double</c>, true and false a <c>bool</c>, a string a
/// <c>string</c> and an array a list.
/// </summary>
internal static class Json
{
    /// <summary>The value under <paramref name="key"/>, else under <paramref name="otherKey"/>, else null.</summary>
    internal static object? Pick(IDictionary<string, object?>? body, string key, string otherKey)
    {
        if (body == null)
        {
            return null;
        }
        return body.TryGetValue(key, out var value) || body.TryGetValue(otherKey, out value) ? value : null;
    }

    /// <summary>The picked value when it is a JSON string, else null.</summary>
    internal static string? String(IDictionary<string, object?>? body, string key, string otherKey)
    {
        return Pick(body, key, otherKey) as string;
    }

    /// <summary>The picked value when it is a JSON number, else null.</summary>
    internal static double? Number(IDictionary<string, object?>? body, string key, string otherKey)
    {
        return Pick(body, key, otherKey) is double number ? number : null;
    }

    /// <summary>Reads a response body; null when it is not a JSON object, so the caller needs no parse error of its own.</summary>
    internal static IDictionary<string, object?>? Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return Read(document.RootElement) as IDictionary<string, object?>;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes a request body; objects, lists, strings and numbers are written by their runtime type.</summary>
    internal static string Write(IDictionary<string, object?> body)
    {
        return JsonSerializer.Serialize(body);
    }

    private static object? Read(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    map[property.Name] = Read(property.Value);
                }
                return map;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(Read).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }
}
