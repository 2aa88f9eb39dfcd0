// A stand-in for the PII gateway, which can't be had here: a small loopback server that speaks the
// gateway's wire protocol (POST /v1/mask, POST /v1/restore) so the library and its example can run.
// It has no name model: only the dictionary's entries are masked.
//
// Settings: PII_GATEWAY_KEY, the one key it accepts; PII_GATEWAY_MAX_ENTRIES, the entry limit (20000);
// PII_GATEWAY_SEALED=1, maps stay here under a random token. Address: --urls http://127.0.0.1:<port>.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var key = Environment.GetEnvironmentVariable("PII_GATEWAY_KEY")
    ?? throw new InvalidOperationException("set PII_GATEWAY_KEY to the key this stand-in accepts");
var limit = int.TryParse(Environment.GetEnvironmentVariable("PII_GATEWAY_MAX_ENTRIES"), out var max) ? max : 20000;
var sealMaps = Environment.GetEnvironmentVariable("PII_GATEWAY_SEALED") == "1";
var sealedMaps = new ConcurrentDictionary<string, Dictionary<string, string>>();

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/mask", (HttpRequest request) => Serve(request, body =>
{
    var text = Text(body["text"]);
    var dictionary = body["dictionary"] as JsonObject ?? new JsonObject();
    // Lists are cut to the limit in the order people, organizations, custom.
    var entries = Values(dictionary, "people").Select(v => (Value: v, Kind: "PERSON"))
        .Concat(Values(dictionary, "organizations").Select(v => (Value: v, Kind: "ORGANIZATION")))
        .Concat(List(dictionary, "custom").Select(c => (
            Value: Text(c?["value"]),
            Kind: c?["label"]?.GetValue<string>() is { Length: > 0 } label ? label.ToUpperInvariant() : "CUSTOM")))
        .ToList();
    var never = Values(dictionary, "never").ToHashSet(StringComparer.Ordinal);
    var kinds = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var entry in entries.Take(limit).Where(e => e.Value.Length > 0 && !never.Contains(e.Value)))
    {
        kinds.TryAdd(entry.Value, entry.Kind);
    }

    // One pass over the text with longer entries tried first, so a shorter entry never matches inside
    // a longer one or inside a placeholder already written.
    var placeholders = new Dictionary<string, string>(StringComparer.Ordinal);
    var counts = new Dictionary<string, int>(StringComparer.Ordinal);
    var masked = kinds.Count == 0 ? text : Regex.Replace(
        text,
        string.Join("|", kinds.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)),
        match =>
        {
            if (!placeholders.TryGetValue(match.Value, out var placeholder))
            {
                var kind = kinds[match.Value];
                counts[kind] = counts.GetValueOrDefault(kind) + 1;
                placeholder = $"[{kind}_{counts[kind]}]";
                placeholders[match.Value] = placeholder;
            }
            return placeholder;
        });

    var map = placeholders.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);
    object wireMap = map;
    if (sealMaps)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        sealedMaps[token] = map;
        wireMap = new Dictionary<string, string> { ["sealed"] = token };
    }
    var dropped = Math.Max(0, entries.Count - limit);
    return Results.Json(new
    {
        text = masked,
        map = wireMap,
        dictionary = new { entries = entries.Count, limit, truncated = dropped > 0, dropped },
    });
}));

app.MapPost("/v1/restore", (HttpRequest request) => Serve(request, body =>
{
    var text = Text(body["text"]);
    var map = body["map"] as JsonObject ?? throw new JsonException("no map");
    Dictionary<string, string>? originals;
    if (map["sealed"] is JsonNode token)
    {
        if (!sealedMaps.TryGetValue(Text(token), out originals))
        {
            return Results.Json(new { error = "unknown sealed map" }, statusCode: 400);
        }
    }
    else
    {
        originals = map.ToDictionary(p => p.Key, p => Text(p.Value));
    }
    foreach (var pair in originals)
    {
        text = text.Replace(pair.Key, pair.Value);
    }
    return Results.Json(new { text });
}));

app.Run();

// Checks the key and reads the body; a body it cannot read is a 400.
async Task<IResult> Serve(HttpRequest request, Func<JsonNode, IResult> handle)
{
    if (request.Headers.Authorization.ToString() != "Bearer " + key)
    {
        return Results.Json(new { error = "the API key was not recognised" }, statusCode: 401);
    }
    try
    {
        return handle(await JsonNode.ParseAsync(request.Body) ?? throw new JsonException("no body"));
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException)
    {
        return Results.Json(new { error = "the request body could not be read" }, statusCode: 400);
    }
}

// A list of the dictionary; a missing one is empty.
static JsonArray List(JsonObject dictionary, string list) => dictionary[list] as JsonArray ?? new JsonArray();

static IEnumerable<string> Values(JsonObject dictionary, string list) => List(dictionary, list).Select(Text);

// A JSON string's value; anything else makes the body unreadable.
static string Text(JsonNode? node) => node?.GetValue<string>() ?? throw new JsonException("a string is missing");
