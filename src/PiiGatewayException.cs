namespace PiiGateway;

using System;

/// <summary>Base for anything the gateway returns that is not a successful response.</summary>
public class PiiGatewayException : Exception
{
    /// <summary>The HTTP status code behind the failure.</summary>
    public int Status { get; }

    /// <summary>The one sentence of guidance attached to the failure, or <c>null</c>.</summary>
    public string? Hint { get; }

    /// <summary>The account page the gateway pointed to, when it returned one.</summary>
    public string? AccountUrl { get; }

    /// <summary>Builds an exception from a status and an already-sanitised message.</summary>
    public PiiGatewayException(string message, int status, string? hint = null, string? accountUrl = null)
        : base(message)
    {
        // Status is 0 when the failure did not come from an HTTP response, as with a sealed map.
        Status = status;
        Hint = hint;
        AccountUrl = accountUrl;
    }
}

/// <summary>401 — the key was not recognised. Replace it; nothing was masked.</summary>
public sealed class UnauthorizedException : PiiGatewayException
{
    /// <summary>Builds a 401 exception.</summary>
    public UnauthorizedException(string message = "gateway rejected the API key", string? hint = null, string? accountUrl = null)
        : base(message, 401, hint, accountUrl)
    {
    }
}

/// <summary>402 — the monthly character allowance ran out. Stop; nothing was masked.</summary>
public sealed class QuotaExceededException : PiiGatewayException
{
    /// <summary>The plan the key belongs to.</summary>
    public string? Plan { get; }

    /// <summary>The monthly allowance, in characters — the ceiling to stay inside.</summary>
    public long? MonthlyCharacterLimit { get; }

    /// <summary>Characters already counted against the allowance this month.</summary>
    public long? CharactersUsed { get; }

    /// <summary>Builds a 402 exception.</summary>
    public QuotaExceededException(
        string? plan,
        long? limit,
        long? used,
        string message = "monthly character quota exhausted",
        string? hint = null,
        string? accountUrl = null)
        : base(message, 402, hint, accountUrl)
    {
        Plan = plan;
        MonthlyCharacterLimit = limit;
        CharactersUsed = used;
    }
}

/// <summary>403 — the key's plan lacks a capability. Stop; do not resend the request.</summary>
public sealed class ForbiddenException : PiiGatewayException
{
    /// <summary>Builds a 403 exception.</summary>
    public ForbiddenException(string message = "this plan may not do that", string? hint = null, string? accountUrl = null)
        : base(message, 403, hint, accountUrl)
    {
    }
}

/// <summary>The key's map is sealed, so it cannot be restored locally; the gateway has to restore it.</summary>
public sealed class SealedMapException : PiiGatewayException
{
    /// <summary>Builds a sealed-map exception.</summary>
    public SealedMapException()
        : base(
            "this key's map is sealed and cannot be restored locally",
            0,
            "restore with RestoreOnGatewayAsync(text, map), which sends this map to the gateway's /v1/restore; it restores what the key's restore policy allows",
            null)
    {
    }
}

/// <summary>
/// 422 — the gateway's safety net refused to hand the masked result back. This is a safety boundary
/// holding, not a service outage.
/// </summary>
public sealed class SafetyNetException : PiiGatewayException
{
    /// <summary>The gateway's own reason for refusing.</summary>
    public string? Detail { get; }

    /// <summary>Builds a 422 exception.</summary>
    public SafetyNetException(string? detail, string message = "gateway safety net refused the result")
        : base(message, 422, null, null)
    {
        // Unlike the others, this one takes no hint or account page.
        Detail = detail;
    }
}

/// <summary>429 — too many requests. Waiting <see cref="RetryAfterSeconds"/> is the standard response.</summary>
public sealed class RateLimitException : PiiGatewayException
{
    /// <summary>Seconds the gateway wants the caller to wait before retrying.</summary>
    public int RetryAfterSeconds { get; }

    /// <summary>Builds a 429 exception with the wait the gateway advertised.</summary>
    public RateLimitException(int retryAfterSeconds, string message = "gateway rate limit exceeded")
        : base(message, 429)
    {
        // Taken as given; the mapper never passes less than 1.
        RetryAfterSeconds = retryAfterSeconds;
    }
}

/// <summary>413 — the request body exceeds the gateway's cap. The ceiling is part of the response.</summary>
public sealed class PayloadTooLargeException : PiiGatewayException
{
    /// <summary>The gateway's maximum request size in bytes.</summary>
    public long? MaxBytes { get; }

    /// <summary>Builds a 413 exception.</summary>
    public PayloadTooLargeException(long? maxBytes, string message = "request body too large", string? hint = null, string? accountUrl = null)
        : base(message, 413, hint, accountUrl)
    {
        // May hold a character count rather than bytes when the response gave only maxCharacters.
        MaxBytes = maxBytes;
    }
}

/// <summary>
/// Transient gateway trouble: a 503 or another server error.
/// </summary>
public class GatewayUnavailableException : PiiGatewayException
{
    /// <summary>Builds a gateway-unavailable exception.</summary>
    public GatewayUnavailableException(string message = "gateway unavailable", int status = 503, string? hint = null, string? accountUrl = null)
        : base(message, status, hint, accountUrl)
    {
    }
}

/// <summary>The name model did not answer. Retry shortly; nothing was masked.</summary>
public sealed class NameModelUnavailableException : GatewayUnavailableException
{
    /// <summary>Builds a name-model-unavailable exception.</summary>
    public NameModelUnavailableException(string message = "the name model did not answer, so nothing was masked", string? hint = null, string? accountUrl = null)
        : base(message, 503, hint, accountUrl)
    {
    }
}
