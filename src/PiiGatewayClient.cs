namespace PiiGateway;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>What the gateway's /v1/mask answered.</summary>
public sealed class MaskResult
{
    /// <summary>The text with every masked original replaced by its placeholder.</summary>
    public string Text { get; internal set; } = string.Empty;

    /// <summary>Placeholder → original, exactly as the gateway returned it; a sealed map holds only its token.</summary>
    public IDictionary<string, object?> Map { get; internal set; } = new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>What the gateway did with the dictionary, or <c>null</c> when it did not say.</summary>
    public DictionaryReport? Dictionary { get; internal set; }
}

/// <summary>
/// Talks to the gateway: sends text and dictionary to be masked, and restores masked text locally or on
/// the gateway. Every answer that is not a success is thrown as the exception <see cref="ErrorMapping"/>
/// picks for it.
/// </summary>
public sealed class PiiGatewayClient
{
    private readonly string _apiKey;
    private readonly string _baseAddress;
    private readonly HttpClient _http;

    /// <param name="apiKey">The key sent as a bearer token with every request.</param>
    /// <param name="baseAddress">The gateway's base address, from the caller's settings; the paths go under it.</param>
    /// <param name="httpClient">The client to send through; a new one when none is given.</param>
    public PiiGatewayClient(string apiKey, Uri baseAddress, HttpClient? httpClient = null)
    {
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        // The trailing slash is cut so that a base address with a path of its own keeps that path.
        _baseAddress = (baseAddress ?? throw new ArgumentNullException(nameof(baseAddress))).AbsoluteUri.TrimEnd('/');
        _http = httpClient ?? new HttpClient();
    }

    /// <summary>Masks <paramref name="text"/>, with <paramref name="dictionary"/> when one is given.</summary>
    public async Task<MaskResult> MaskAsync(string text, PiiDictionary? dictionary = null, CancellationToken cancellationToken = default)
    {
        var request = new Dictionary<string, object?>(StringComparer.Ordinal) { ["text"] = text };
        if (dictionary != null)
        {
            request["dictionary"] = dictionary.ToWire();
        }
        var body = await PostAsync("/v1/mask", request, cancellationToken).ConfigureAwait(false);
        return new MaskResult
        {
            Text = Json.String(body, "text", "text") ?? string.Empty,
            Map = Json.Pick(body, "map", "map") as IDictionary<string, object?> ?? new Dictionary<string, object?>(StringComparer.Ordinal),
            Dictionary = DictionaryReport.From(body),
        };
    }

    /// <summary>
    /// Restores locally, putting each original back for its placeholder. A sealed map holds no originals,
    /// so it throws <see cref="SealedMapException"/>; <see cref="RestoreOnGatewayAsync"/> restores that one.
    /// </summary>
    public string Restore(string text, IDictionary<string, object?> map)
    {
        if (map.ContainsKey("sealed"))
        {
            throw new SealedMapException();
        }
        foreach (var pair in map)
        {
            text = text.Replace(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
        }
        return text;
    }

    /// <summary>Restores on the gateway, sending <paramref name="map"/> back as /v1/mask returned it.</summary>
    public async Task<string> RestoreOnGatewayAsync(string text, IDictionary<string, object?> map, CancellationToken cancellationToken = default)
    {
        var request = new Dictionary<string, object?>(StringComparer.Ordinal) { ["text"] = text, ["map"] = map };
        var body = await PostAsync("/v1/restore", request, cancellationToken).ConfigureAwait(false);
        return Json.String(body, "text", "text") ?? string.Empty;
    }

    private async Task<IDictionary<string, object?>?> PostAsync(string path, IDictionary<string, object?> request, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, _baseAddress + path)
        {
            Content = new StringContent(Json.Write(request), Encoding.UTF8, "application/json"),
        };
        // Set on the message, not the HttpClient, so a client shared with other code carries no key.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var body = Json.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        if (!response.IsSuccessStatusCode)
        {
            var retryAfter = response.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;
            throw ErrorMapping.FromResponse((int)response.StatusCode, body, retryAfter);
        }
        return body;
    }
}
