/*
 * Turns a failed HTTP response into a typed exception, using the status code and the parsed JSON
 * body. FromResponse reads the reason, hint and account URL from the body once, then a switch on
 * the status picks the exception type. WithGuidance builds most messages by appending the hint and
 * account URL to a short reason. Any status without its own case falls to the default: 500 and
 * above become GatewayUnavailableException, and the rest become the base PiiGatewayException.
 */
namespace PiiGateway;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Maps an HTTP response to a typed exception. Messages deliberately echo only the gateway's own
/// sanitised <c>error</c> field — never anything derived from the document that was being masked.
/// </summary>
internal static class ErrorMapping
{
    /// <summary>
    /// Joins the reason with the hint and URL that are not null or empty, separated by an em dash.
    /// For example, reason "x", no hint and URL "u" give "x — u".
    /// </summary>
    internal static string WithGuidance(string reason, string? hint, string? accountUrl)
    {
        var parts = new List<string> { reason };
        if (!string.IsNullOrEmpty(hint))
        {
            parts.Add(hint);
        }
        if (!string.IsNullOrEmpty(accountUrl))
        {
            parts.Add(accountUrl);
        }
        return string.Join(" — ", parts);
    }

    public static PiiGatewayException FromResponse(int status, IDictionary<string, object?>? body, string? retryAfterHeader)
    {
        var reason = Json.String(body, "error", "blad");
        var hint = Json.String(body, "hint", "hint");
        var accountUrl = Json.String(body, "accountUrl", "accountUrl");
        // The 401 and 402 messages are fixed and ignore the body's error text. The 403 and 503
        // messages use it, with a default when it is absent.
        switch (status)
        {
            case 401:
                return new UnauthorizedException(WithGuidance("gateway rejected the API key", hint, accountUrl), hint, accountUrl);
            case 402:
                return new QuotaExceededException(
                    Json.String(body, "plan", "prog"),
                    Whole(Json.Number(body, "monthlyCharacterLimit", "limitZnakow")),
                    Whole(Json.Number(body, "charactersUsed", "zuzyteZnakow")),
                    WithGuidance("monthly character quota exhausted", hint, accountUrl),
                    hint,
                    accountUrl);
            case 403:
                return new ForbiddenException(WithGuidance(reason ?? "this plan may not do that", hint, accountUrl), hint, accountUrl);
            case 413:
                var maxKb = Whole(Json.Number(body, "maxKB", "maxKB"));
                var parts = Whole(Json.Number(body, "suggestedParts", "suggestedParts"));
                var kbCeiling = maxKb.HasValue ? " (at most " + maxKb.Value.ToString(CultureInfo.InvariantCulture) + " kB)" : "";
                var partsSuggestion = parts.HasValue ? " — about " + parts.Value.ToString(CultureInfo.InvariantCulture) + " parts for this one" : "";
                var maxChars = Whole(Json.Number(body, "maxCharacters", "maxCharacters"));
                var maxAttachment = Whole(Json.Number(body, "maxAttachmentBytes", "maxAttachmentBytes"));
                // A character limit wins over an attachment limit, and only the plain-body message
                // mentions the suggested part count. For example, maxKB 512 alone gives "request
                // body too large (at most 512 kB)".
                var what = maxChars.HasValue
                    ? "the text in the attached file is too long (at most " + maxChars.Value.ToString(CultureInfo.InvariantCulture) + " characters)"
                    : maxAttachment.HasValue
                        ? "attached file too large" + kbCeiling
                        : "request body too large" + kbCeiling + partsSuggestion;
                // When the body has no max figure, MaxBytes takes the character limit instead.
                return new PayloadTooLargeException(
                    Whole(Json.Number(body, "max", "maks")) ?? maxChars,
                    WithGuidance(what, hint, accountUrl),
                    hint,
                    accountUrl);
            case 422:
                return new SafetyNetException(Json.String(body, "detail", "opis"));
            case 429:
                // A missing header, a value that is not an integer, zero or a negative number all
                // end as a 1-second wait, so the exception never advertises zero. A header of
                // "120" gives 120.
                var wait = 0;
                if (retryAfterHeader != null)
                {
                    int.TryParse(retryAfterHeader, NumberStyles.Integer, CultureInfo.InvariantCulture, out wait);
                }
                return new RateLimitException(wait > 0 ? wait : 1);
            // The guarded 503 case is tried first; every other 503 falls to the plain case below.
            case 503 when Json.String(body, "code", "code") == "name-model-unavailable":
                return new NameModelUnavailableException(
                    WithGuidance(reason ?? "name model unavailable", hint, accountUrl),
                    hint,
                    accountUrl);
            case 503:
                return new GatewayUnavailableException(reason ?? "gateway unavailable");
            default:
                if (status >= 500)
                {
                    return new GatewayUnavailableException(reason ?? "gateway error", status);
                }
                return new PiiGatewayException(reason ?? "gateway returned " + status.ToString(CultureInfo.InvariantCulture), status);
        }
    }

    // JSON numbers arrive as doubles; the figures reported here are whole.
    private static long? Whole(double? value)
    {
        // The cast truncates toward zero, so 12.9 becomes 12, and null stays null.
        return value.HasValue ? (long)value.Value : null;
    }
}
