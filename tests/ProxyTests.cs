/*
 * Tests /api/proxy/send and /api/proxy/download against one target app in which each route covers
 * one case. /echo answers the method, query, content type, body and lower-cased headers as JSON;
 * /big, /gzip and /slow cover limits, decoding and timeouts; /digest covers Digest auth; /files
 * and /api/users cover download names. ProxyFixture starts the target and the API once for the
 * whole class. Send builds a full proxy request with defaults so each test sets only what it
 * checks, and Echo parses the target's JSON out of the proxied body.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Tests;

/// <summary>The API and one target app on 127.0.0.1, shared by the proxy tests.</summary>
public sealed class ProxyFixture : IAsyncLifetime
{
    public readonly ApiFactory Api = new();
    public WebApplication Target = null!;
    public HttpClient Client = null!;
    /// <summary>
    /// Holds 0x00 and 0xff, so getting the same bytes back from the download shows that they passed
    /// through as raw bytes and not as text.
    /// </summary>
    public static readonly byte[] Pdf = [0x25, 0x50, 0x44, 0x46, 0x00, 0xff, 0x10];

    public async Task InitializeAsync()
    {
        Target = await Support.StartServerAsync(app =>
        {
            app.Map("/echo", async (HttpRequest r) =>
            {
                var body = await new StreamReader(r.Body).ReadToEndAsync();
                // Header names are lower-cased, so tests look up x-trace or cache-control whatever
                // case went out.
                return Results.Json(new
                {
                    method = r.Method, query = r.QueryString.Value, contentType = r.ContentType, body,
                    headers = r.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString())
                });
            });
            // Answers 2 MiB of 'a', which is over the 1 MB limits that the size test sets.
            app.MapGet("/big", () => Results.Text(new string('a', 2 * 1024 * 1024)));
            app.MapGet("/gzip", (HttpResponse r) =>
            {
                using var packed = new MemoryStream();
                // The inner using closes the GZipStream before ToArray so the gzip trailer is
                // written, and the API has to decompress the body to get the text back.
                using (var gz = new GZipStream(packed, CompressionLevel.Fastest)) gz.Write("hello gzip"u8);
                r.Headers.ContentEncoding = "gzip";
                return Results.Bytes(packed.ToArray(), "text/plain");
            });
            // Takes 3 s, far longer than the 300 ms timeout in the test, and the token ends the
            // wait once the caller disconnects.
            app.MapGet("/slow", async (CancellationToken ct) => { await Task.Delay(3000, ct); return "late"; });
            app.MapGet("/digest/{algorithm}", DigestTarget);
            app.MapGet("/files/report.pdf", () => Results.Bytes(Pdf, "application/pdf"));
            app.MapGet("/api/users/", () => Results.Json(new[] { "ann" }));
        });
        Client = Api.CreateClient();
    }

    /// <summary>Challenges, then checks the answer as RFC 7616 has it, for user "user", password "pass".</summary>
    private static IResult DigestTarget(string algorithm, HttpRequest r)
    {
        // A realm that contains a comma checks that the API's challenge parser keeps commas inside
        // quoted values.
        const string realm = "api, test";
        var auth = r.Headers.Authorization.ToString();
        if (!auth.StartsWith("Digest "))
        {
            // qop offers auth and auth-int together, so the client has to pick auth out of the
            // list.
            r.HttpContext.Response.Headers.WWWAuthenticate =
                $"Digest realm=\"{realm}\", qop=\"auth,auth-int\", nonce=\"n0nce\", opaque=\"0paque\", algorithm={algorithm}";
            return Results.StatusCode(401);
        }
        var p = Regex.Matches(auth, @"(\w+)=(?:""([^""]*)""|([^,\s]*))")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        string H(string s) => Convert.ToHexStringLower(algorithm == "SHA-256"
            ? SHA256.HashData(Encoding.UTF8.GetBytes(s)) : MD5.HashData(Encoding.UTF8.GetBytes(s)));
        // Computes H(H(user:realm:pass):nonce:nc:cnonce:qop:H(GET:uri)) from the client's own nc,
        // cnonce, qop and uri. The next check then requires the uri to equal the path plus the
        // query, for example /digest/MD5?q=1.
        var expected = H($"{H($"user:{realm}:pass")}:n0nce:{p["nc"]}:{p["cnonce"]}:{p["qop"]}:{H($"GET:{p["uri"]}")}");
        return p["response"] == expected && p["opaque"] == "0paque" && p["uri"] == r.Path + r.QueryString
            ? Results.Text("welcome") : Results.StatusCode(401);
    }

    public async Task DisposeAsync()
    {
        await Target.DisposeAsync();
        Api.Dispose();
    }
}

public class ProxyTests(ProxyFixture f) : IClassFixture<ProxyFixture>
{
    /// <summary>
    /// Every setting has a default (50 MB response limit, 30 MB display limit, no-cache on), so a
    /// test passes only the ones it varies.
    /// </summary>
    private async Task<JsonElement> Send(string path, string method = "GET", string body = "", string bodyType = "none",
        string? auth = null, object? headers = null, int maxResponseSizeMb = 50, int maxDisplaySizeMb = 30,
        int timeoutMs = 0, bool sendNoCacheHeader = true) =>
        await f.Client.PostJson("/api/proxy/send", new
        {
            method, url = f.Target.Url() + path, headers = headers ?? new { }, body, bodyType,
            auth = auth is null ? (JsonElement?)null : JsonDocument.Parse(auth).RootElement,
            maxResponseSizeMb, maxDisplaySizeMb, timeoutMs, sendNoCacheHeader
        });

    private static JsonElement Echo(JsonElement result) => JsonDocument.Parse(result.Str("body")).RootElement;

    [Fact]
    public async Task Send_answers_status_headers_body_and_addresses()
    {
        var result = await Send("/echo?x=1", headers: new Dictionary<string, string> { ["X-Trace"] = "t1" });

        Assert.Equal(200, result.GetProperty("statusCode").GetInt32());
        Assert.Equal("OK", result.Str("statusText"));
        Assert.StartsWith("application/json", result.GetProperty("headers").Str("Content-Type"));
        Assert.Equal("GET", Echo(result).Str("method"));
        Assert.Equal("t1", Echo(result).GetProperty("headers").Str("x-trace"));
        // sizeBytes equals the UTF-8 byte count of the body text that the API answered.
        Assert.Equal(Encoding.UTF8.GetByteCount(result.Str("body")), result.GetProperty("sizeBytes").GetInt64());
        // actualRequestHeaders reports what went out, keeping the caller's X-Trace casing.
        Assert.Equal("t1", result.GetProperty("actualRequestHeaders").Str("X-Trace"));
        Assert.Equal(new Uri(f.Target.Url()).Port, result.GetProperty("addresses").GetProperty("remote").GetProperty("port").GetInt32());
    }

    /// <summary>
    /// Each row gives the content type the target sees and a piece of what it received. urlencoded
    /// encodes the space as +. form-data carries a file part named a.txt whose data URL has to
    /// arrive decoded, which the extra check for hello tests. binary has to send the decoded bytes.
    /// </summary>
    [Theory]
    [InlineData("json", "{\"a\":1}", "application/json", "{\"a\":1}")]
    [InlineData("raw-text", "hello", "text/plain", "hello")]
    [InlineData("urlencoded", "[{\"key\":\"a\",\"value\":\"b c\"}]", "application/x-www-form-urlencoded", "a=b+c")]
    [InlineData("form-data", "[{\"key\":\"note\",\"value\":\"hi\"},{\"key\":\"up\",\"type\":\"file\",\"fileName\":\"a.txt\",\"value\":\"data:text/plain;base64,aGVsbG8=\"}]",
        "multipart/form-data", "filename=a.txt")]
    [InlineData("binary", "data:application/octet-stream;base64,AAEC", "application/octet-stream", "\u0000\u0001\u0002")]
    public async Task Post_sends_each_body_type(string bodyType, string body, string contentType, string sent)
    {
        var echo = Echo(await Send("/echo", "POST", body, bodyType));

        Assert.StartsWith(contentType, echo.Str("contentType"));
        Assert.Contains(sent, echo.Str("body"));
        if (bodyType == "form-data")
            Assert.Contains("hello", echo.Str("body"));
    }

    /// <summary>
    /// apikey goes out as a header unless in is query. In that case it is appended after the
    /// existing ?x=1 with &amp;, and both name and value are escaped. Type none adds nothing even
    /// though a token is present.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"basic\",\"username\":\"u\",\"password\":\"p\"}", "authorization", "Basic dTpw")]
    [InlineData("{\"type\":\"bearer\",\"token\":\"t1\"}", "authorization", "Bearer t1")]
    [InlineData("{\"type\":\"oauth2\",\"accessToken\":\"a1\"}", "authorization", "Bearer a1")]
    [InlineData("{\"type\":\"apikey\",\"key\":\"X-Api-Key\",\"value\":\"k1\"}", "x-api-key", "k1")]
    [InlineData("{\"type\":\"apikey\",\"key\":\"api key\",\"value\":\"a&b\",\"in\":\"query\"}", "query", "?x=1&api%20key=a%26b")]
    [InlineData("{\"type\":\"none\",\"token\":\"t1\"}", "authorization", null)]
    public async Task Auth_goes_out_as_header_or_query(string auth, string where, string? expected)
    {
        var echo = Echo(await Send("/echo?x=1", auth: auth));

        var actual = where == "query" ? echo.Str("query")
            : echo.GetProperty("headers").TryGetProperty(where, out var v) ? v.GetString() : null;
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("MD5")]
    [InlineData("SHA-256")]
    public async Task Digest_answers_the_challenge_in_a_second_round(string algorithm)
    {
        // The first round gets 401 with a challenge and the API answers it in a second round, and
        // ?q=1 checks that the digest uri includes the query.
        var ok = await Send($"/digest/{algorithm}?q=1", auth: "{\"type\":\"digest\",\"username\":\"user\",\"password\":\"pass\"}");
        // With a wrong password the second round is still sent, and the target's 401 is what comes
        // back.
        var wrong = await Send($"/digest/{algorithm}", auth: "{\"type\":\"digest\",\"username\":\"user\",\"password\":\"nope\"}");

        Assert.Equal("welcome", ok.Str("body"));
        Assert.Equal(401, wrong.GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task No_cache_header_goes_out_unless_set_or_switched_off()
    {
        string? CacheControl(JsonElement r) =>
            Echo(r).GetProperty("headers").TryGetProperty("cache-control", out var v) ? v.GetString() : null;

        // no-cache is added by default, a cache-control the caller sets in any case wins, and
        // sendNoCacheHeader false adds none.
        Assert.Equal("no-cache", CacheControl(await Send("/echo")));
        Assert.Equal("max-age=5", CacheControl(await Send("/echo", headers: new Dictionary<string, string> { ["cache-control"] = "max-age=5" })));
        Assert.Null(CacheControl(await Send("/echo", sendNoCacheHeader: false)));
    }

    [Fact]
    public async Task Size_limits_decoding_and_timeout()
    {
        // A 1 MB limit against the 2 MiB body fails the send: status 0, with the limit named in
        // the body.
        var refused = await Send("/big", maxResponseSizeMb: 1);
        Assert.Equal(0, refused.GetProperty("statusCode").GetInt32());
        Assert.Contains("Maximum response size", refused.Str("body"));

        // With maxResponseSizeMb 0 the 2 MiB body is not refused, and the 1 MB display cap then
        // truncates it and flags bodyTruncated.
        var truncated = await Send("/big", maxResponseSizeMb: 0, maxDisplaySizeMb: 1);
        Assert.True(truncated.GetProperty("bodyTruncated").GetBoolean());
        Assert.InRange(truncated.Str("body").Length, 1, 1024 * 1024);

        Assert.Equal("hello gzip", (await Send("/gzip")).Str("body"));

        // A 300 ms timeout against the 3 s route gives status 0, the same shape as a connection
        // failure.
        var late = await Send("/slow", timeoutMs: 300);
        Assert.Equal(0, late.GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task Download_streams_the_bytes_as_a_named_file()
    {
        // Download answers the target's bytes as a file. The name is report.pdf taken from the
        // path, and users.json for the /api/users/ path served as JSON.
        Task<HttpResponseMessage> Download(string url) =>
            f.Client.PostAsJsonAsync("/api/proxy/download", new { method = "GET", url, headers = new { }, body = "", bodyType = "none" });

        var pdf = await Download(f.Target.Url() + "/files/report.pdf");
        Assert.Equal(ProxyFixture.Pdf, await pdf.Content.ReadAsByteArrayAsync());
        Assert.Equal("report.pdf", pdf.Content.Headers.ContentDisposition?.FileName);

        var users = await Download(f.Target.Url() + "/api/users/");
        Assert.Equal("users.json", users.Content.Headers.ContentDisposition?.FileName);

        // A refused connection on download answers 502 and not a file.
        var dead = await Download($"http://127.0.0.1:{HistoryTests.DeadPort()}/x");
        Assert.Equal(HttpStatusCode.BadGateway, dead.StatusCode);
    }
}
