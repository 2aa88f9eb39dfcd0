/*
 * Unit tests for PiiGatewayClient that run without a network: FakeGateway is the HttpClient's
 * handler, so each test fixes the status, body and Retry-After header the client reads, then
 * checks both the parsed result or exception and the request the client wrote. The Failure helper
 * runs one MaskAsync call against a failing answer and returns the exception, which each case then
 * narrows to the exact type expected for its status and body fields.
 */
namespace PiiGateway.Tests;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Stands for the gateway: answers every request with the status, body and headers the test gives it,
// and keeps what it was sent.
internal sealed class FakeGateway : HttpMessageHandler
{
    private readonly HttpStatusCode _status;
    private readonly string _body;
    private readonly string? _retryAfter;

    public FakeGateway(HttpStatusCode status, string body, string? retryAfter = null)
    {
        _status = status;
        _body = body;
        _retryAfter = retryAfter;
    }

    public HttpRequestMessage? Request { get; private set; }

    /// <summary>
    /// The parsed JSON of the last request body, so tests can check which keys the client sent and
    /// which it left out.
    /// </summary>
    public JsonElement Sent { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        // Content is assumed present; MaskAsync and RestoreOnGatewayAsync both send a JSON body.
        Sent = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement;
        var response = new HttpResponseMessage(_status) { Content = new StringContent(_body, Encoding.UTF8, "application/json") };
        if (_retryAfter != null)
        {
            // Added without validation so the header text reaches the client exactly as the test
            // wrote it.
            response.Headers.TryAddWithoutValidation("Retry-After", _retryAfter);
        }
        return response;
    }

    public PiiGatewayClient Client() => new("key-1", new Uri("http://gateway.test/base/"), new HttpClient(this));
}

public class PiiGatewayClientTests
{
    [Fact]
    public async Task MaskAsync_SendsKeyTextAndNonEmptyListsAndReadsTheAnswer()
    {
        var gateway = new FakeGateway(HttpStatusCode.OK,
            "{\"text\":\"[PERSON_1] called\",\"map\":{\"[PERSON_1]\":\"Jan Kowalski\"}," +
            "\"dictionary\":{\"entries\":3,\"limit\":2,\"truncated\":true,\"dropped\":1}}");

        var result = await gateway.Client().MaskAsync("Jan Kowalski called", new PiiDictionary
        {
            People = { "Jan Kowalski" },
            Custom = { new CustomEntry { Value = "85010112345", Label = "pesel" } },
        });

        Assert.Equal("http://gateway.test/base/v1/mask", gateway.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer key-1", gateway.Request.Headers.Authorization!.ToString());
        Assert.Equal("Jan Kowalski called", gateway.Sent.GetProperty("text").GetString());
        var sentDictionary = gateway.Sent.GetProperty("dictionary");
        Assert.Equal("Jan Kowalski", sentDictionary.GetProperty("people")[0].GetString());
        Assert.Equal("pesel", sentDictionary.GetProperty("custom")[0].GetProperty("label").GetString());
        // Lists left empty in the PiiDictionary are expected to be absent from the wire form, not
        // sent as empty arrays.
        Assert.False(sentDictionary.TryGetProperty("organizations", out _));
        Assert.False(sentDictionary.TryGetProperty("never", out _));

        Assert.Equal("[PERSON_1] called", result.Text);
        Assert.Equal("Jan Kowalski", result.Map["[PERSON_1]"]);
        Assert.Equal((3, 2, true, 1), (result.Dictionary!.Entries, result.Dictionary.Limit, result.Dictionary.Truncated, result.Dictionary.Dropped));
    }

    [Fact]
    public async Task MaskAsync_ReadsTheReportUnderEitherSpellingAndLeavesOffAMissingDictionary()
    {
        // The report sits under "slownik" and lacks truncated and dropped; the test expects those
        // to read as false and 0.
        var polish = new FakeGateway(HttpStatusCode.OK, "{\"text\":\"t\",\"map\":{},\"slownik\":{\"entries\":0,\"limit\":20000}}");
        var absent = new FakeGateway(HttpStatusCode.OK, "{\"text\":\"t\",\"map\":{}}");

        var report = (await polish.Client().MaskAsync("t")).Dictionary;
        Assert.Equal((0, 20000, false, 0), (report!.Entries, report.Limit, report.Truncated, report.Dropped));
        // Without a dictionary argument, MaskAsync sends no "dictionary" key at all.
        Assert.False(polish.Sent.TryGetProperty("dictionary", out _));
        Assert.Null((await absent.Client().MaskAsync("t")).Dictionary);
    }

    private static async Task<PiiGatewayException> Failure(int status, string body, string? retryAfter = null)
    {
        var gateway = new FakeGateway((HttpStatusCode)status, body, retryAfter);
        // ThrowsAnyAsync accepts subclasses, so the result can then be checked with IsType for the
        // exact kind.
        return await Assert.ThrowsAnyAsync<PiiGatewayException>(() => gateway.Client().MaskAsync("t"));
    }

    [Fact]
    public async Task FailedAnswers_BecomeTheirTypedExceptions()
    {
        // The body's "error" text is not expected in the message; the fixed text, the hint and the
        // account address are joined by dashes.
        var unauthorized = Assert.IsType<UnauthorizedException>(await Failure(401, "{\"error\":\"bad key\",\"hint\":\"replace it\",\"accountUrl\":\"acct\"}"));
        Assert.Equal("gateway rejected the API key — replace it — acct", unauthorized.Message);
        Assert.Equal("acct", unauthorized.AccountUrl);

        // Keys come in mixed spellings, and 1000.7 characters used is expected as 1000, the
        // fraction dropped.
        var quota = Assert.IsType<QuotaExceededException>(await Failure(402, "{\"prog\":\"free\",\"limitZnakow\":1000,\"charactersUsed\":1000.7}"));
        Assert.Equal(("free", 1000L, 1000L), (quota.Plan, quota.MonthlyCharacterLimit, quota.CharactersUsed));

        var forbidden = Assert.IsType<ForbiddenException>(await Failure(403, "{\"blad\":\"no attachments on this plan\"}"));
        Assert.Equal("no attachments on this plan", forbidden.Message);

        // When maxCharacters is present it wins over the attachment and body limits, and its value
        // lands in MaxBytes.
        var characters = Assert.IsType<PayloadTooLargeException>(await Failure(413, "{\"maxCharacters\":500,\"maxAttachmentBytes\":9,\"maxKB\":64}"));
        Assert.Equal("the text in the attached file is too long (at most 500 characters)", characters.Message);
        Assert.Equal(500L, characters.MaxBytes);
        // Without maxCharacters, the message is built from maxKB (64 kB) while MaxBytes comes from
        // "max" (65536), not from maxAttachmentBytes.
        var attachment = await Failure(413, "{\"maxAttachmentBytes\":9,\"maxKB\":64,\"suggestedParts\":3,\"max\":65536}");
        Assert.Equal("attached file too large (at most 64 kB)", attachment.Message);
        Assert.Equal(65536L, ((PayloadTooLargeException)attachment).MaxBytes);
        var whole = await Failure(413, "{\"maxKB\":64,\"suggestedParts\":3}");
        Assert.Equal("request body too large (at most 64 kB) — about 3 parts for this one", whole.Message);

        var safety = Assert.IsType<SafetyNetException>(await Failure(422, "{\"opis\":\"a name survived\"}"));
        Assert.Equal("a name survived", safety.Detail);

        // An empty body fails to parse and reads as null, yet the header still gives 30 seconds; a
        // header of 0 is expected as 1.
        Assert.Equal(30, Assert.IsType<RateLimitException>(await Failure(429, "", "30")).RetryAfterSeconds);
        Assert.Equal(1, Assert.IsType<RateLimitException>(await Failure(429, "{}", "0")).RetryAfterSeconds);

        // The same 503 status splits on the body's code: only "name-model-unavailable" gives the
        // name-model exception.
        var model = Assert.IsType<NameModelUnavailableException>(await Failure(503, "{\"code\":\"name-model-unavailable\"}"));
        Assert.Equal("name model unavailable", model.Message);
        var unavailable = Assert.IsType<GatewayUnavailableException>(await Failure(503, "{\"error\":\"maintenance\"}"));
        Assert.Equal(("maintenance", 503), (unavailable.Message, unavailable.Status));
        // An HTML body is not a JSON object, so no message field is found and the generic "gateway
        // error" text is used.
        var server = Assert.IsType<GatewayUnavailableException>(await Failure(502, "<html>bad gateway</html>"));
        Assert.Equal(("gateway error", 502), (server.Message, server.Status));

        // A JSON array body also parses to null; IsType proves a status with no mapping gives the
        // base exception, not a subclass.
        var other = Assert.IsType<PiiGatewayException>(await Failure(409, "[1,2]"));
        Assert.Equal(("gateway returned 409", 409), (other.Message, other.Status));
    }

    [Fact]
    public void Restore_PutsEveryOriginalBackAndRefusesASealedMap()
    {
        var client = new FakeGateway(HttpStatusCode.OK, "{}").Client();
        var map = new Dictionary<string, object?> { ["[PERSON_1]"] = "Jan Kowalski", ["[PESEL_1]"] = "85010112345", ["[PERSON_10]"] = "Anna Nowak" };

        // "[PERSON_1]" cannot match inside "[PERSON_10]" because the closing bracket differs, and
        // string.Replace restores both occurrences of "[PERSON_1]".
        Assert.Equal("Jan Kowalski, Anna Nowak, 85010112345, Jan Kowalski",
            client.Restore("[PERSON_1], [PERSON_10], [PESEL_1], [PERSON_1]", map));
        var sealedMap = Assert.Throws<SealedMapException>(() => client.Restore("[PERSON_1]", new Dictionary<string, object?> { ["sealed"] = "tok" }));
        Assert.Contains("RestoreOnGatewayAsync", sealedMap.Hint);
    }

    [Fact]
    public async Task RestoreOnGatewayAsync_SendsTheMapBackAndReturnsTheGatewaysText()
    {
        var gateway = new FakeGateway(HttpStatusCode.OK, "{\"text\":\"Jan Kowalski called\"}");

        var restored = await gateway.Client().RestoreOnGatewayAsync("[PERSON_1] called", new Dictionary<string, object?> { ["sealed"] = "tok" });

        Assert.Equal("Jan Kowalski called", restored);
        Assert.Equal("http://gateway.test/base/v1/restore", gateway.Request!.RequestUri!.ToString());
        Assert.Equal("[PERSON_1] called", gateway.Sent.GetProperty("text").GetString());
        // The map must go back byte for byte as given, here the sealed token object.
        Assert.Equal("{\"sealed\":\"tok\"}", gateway.Sent.GetProperty("map").GetRawText());
    }
}
