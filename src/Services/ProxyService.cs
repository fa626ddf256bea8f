/*
 * Forwards an HTTP request described by a SendRequestDto to a remote server and returns either the
 * raw body as a file download or an HttpResponseDto snapshot. Each public entry point builds a new
 * HttpClient for the call, applies auth through AuthApplier, builds the body from BodyType, and
 * sends with ResponseHeadersRead so headers arrive before any body is read. SendAsync then reads
 * the body under a size limit, turns the outcome into a DTO through BuildDto or ErrorResponse, and
 * hands it to PersistHistoryAsync, which saves it and trims the history table. Digest auth takes
 * its own two-request path and rejoins SendAsync for persistence.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Picofetch.Api.Data;
using Picofetch.Core.Dtos;
using Picofetch.Core.Models;

namespace Picofetch.Api.Services;

public class ProxyService
{
    /// <summary>
    /// Used only by PersistHistoryAsync; every other member works on per-call HttpClient instances.
    /// </summary>
    private readonly AppDbContext _db;

    public ProxyService(AppDbContext db, IHttpClientFactory factory)
    {
        _db = db;
    }

    /// <summary>
    /// Streams the remote body back as a download instead of building a DTO, so no size limit
    /// applies and nothing is written to history. Errors while sending become a 502 problem result,
    /// and the download name is derived from the URL path and the content type.
    /// </summary>
    public async Task<IResult> DownloadStreamAsync(SendRequestDto dto, CancellationToken ct = default)
    {
        using var httpClient = BuildHttpClient(dto);

        // A TimeoutMs of zero or below means no limit; for example, 5000 gives a five-second
        // limit.
        httpClient.Timeout = dto.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(dto.TimeoutMs) : Timeout.InfiniteTimeSpan;

        // AuthApplier returns the header set and URL that are actually sent, which can differ from
        // dto.Headers and dto.Url; the file name below is still taken from dto.Url.
        var (finalHeaders, finalUrl) = AuthApplier.Apply(dto.Method, dto.Url, dto.Headers, dto.Auth);
        HttpResponseMessage response;
        try {
            // Only POST, PUT and PATCH get a body; for other methods dto.Body is ignored even when
            // it is set.
            var body = HasBody(dto.Method) ? BuildHttpContent(dto) : null;
            using var msg = CreateRequestMessage(new HttpMethod(dto.Method), finalUrl, finalHeaders, body, dto.HttpVersion);
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be passed on
            // as a stream without buffering it first.
            response = await httpClient.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        } catch (Exception ex) {
            // A wrapped cause's message is preferred when there is one, because it names the
            // underlying failure.
            var msg = ex.InnerException?.Message ?? ex.Message;
            return Results.Problem(msg, statusCode: StatusCodes.Status502BadGateway);
        }

        // With no Content-Type header the fallback is application/octet-stream, which
        // GuessExtension maps to .bin.
        var contentType = response.Content?.Headers?.ContentType?.ToString() ?? "application/octet-stream";
        var fileName = "response";
        try
        {
            var uri = new Uri(dto.Url);
            var lastSegment = uri.Segments.LastOrDefault(s => s != "/")?.TrimEnd('/');
            if (!string.IsNullOrEmpty(lastSegment) && lastSegment.Contains('.'))
            {
                fileName = lastSegment;
            }
            else if (!string.IsNullOrEmpty(lastSegment))
            {
                fileName = lastSegment + GuessExtension(contentType);
            }
            else
            {
                fileName = "response" + GuessExtension(contentType);
            }
        }
        catch 
        { 
            // Reached when the Uri constructor rejects dto.Url, so a malformed URL still gets a
            // usable download name.
            fileName = "response" + GuessExtension(contentType); 
        }

        var rawStream = await response.Content.ReadAsStreamAsync(ct);

        // The last listed coding is the outermost one applied, so only that single layer is undone
        // here. Codings other than gzip, br and deflate pass through unchanged.
        var encoding = response.Content.Headers.ContentEncoding.LastOrDefault()?.ToLowerInvariant();
        Stream dataStream = encoding switch
        {
            "gzip" => new System.IO.Compression.GZipStream(rawStream, System.IO.Compression.CompressionMode.Decompress),
            "br" => new System.IO.Compression.BrotliStream(rawStream, System.IO.Compression.CompressionMode.Decompress),
            "deflate" => new System.IO.Compression.DeflateStream(rawStream, System.IO.Compression.CompressionMode.Decompress),
            _ => rawStream
        };

        // The Content-Type header still names the upstream type, while the bytes written are the
        // decoded stream.
        return Results.Stream(dataStream, contentType, fileName);
    }

    /// <summary>
    /// Substring checks run in order and the first match wins. "text/html; charset=utf-8" gives
    /// .html before the generic "text/" check can give .txt, "text/xml" is caught as .xml, and
    /// "application/problem+json" gives .json.
    /// </summary>
    private static string GuessExtension(string contentType) {
        if (contentType.Contains("application/json") || contentType.Contains("+json")) return ".json";
        if (contentType.Contains("text/html")) return ".html";
        if (contentType.Contains("application/xml") || contentType.Contains("text/xml") || contentType.Contains("+xml")) return ".xml";
        if (contentType.Contains("text/csv")) return ".csv";
        if (contentType.Contains("text/")) return ".txt";
        if (contentType.Contains("application/pdf")) return ".pdf";
        if (contentType.Contains("application/zip")) return ".zip";
        return ".bin";
    }

    // ── Public ────────────────────────────────────────────────────────────

    public async Task<HttpResponseDto> SendAsync(SendRequestDto dto, CancellationToken ct = default)
    {
        // Started before the client is built and stopped once headers arrive, so the reported time
        // excludes body download.
        var sw = Stopwatch.StartNew();
        // Set by the connect callback each time the handler opens a TCP connection. It stays null
        // if the connection fails before the callback runs.
        NetworkAddresses? networkAddresses = null;
        using var httpClient = BuildHttpClient(dto, addr => networkAddresses = addr);

        httpClient.Timeout = dto.TimeoutMs > 0
            ? TimeSpan.FromMilliseconds(dto.TimeoutMs)
            : Timeout.InfiniteTimeSpan;

        // Digest needs two round-trips
        var isDigest = dto.Auth.HasValue &&
                       dto.Auth.Value.TryGetProperty("type", out var at) &&
                       at.GetString() == "digest";

        HttpResponseDto result;

        if (isDigest)
        {
            // Both digest rounds share this client, so networkAddresses holds the endpoints of the
            // last connection the handler opened.
            result = await SendWithDigestAuthAsync(dto, sw, ct, httpClient);
            // SendWithDigestAuthAsync never fills in addresses, so a copy of its result gets them
            // here.
            result = result with { Addresses = networkAddresses };
            await PersistHistoryAsync(dto, result);
            return result;
        }

        // Auth that fits in a single request is applied here in one step, before the body is
        // built.
        var (finalHeaders, finalUrl) = AuthApplier.Apply(dto.Method, dto.Url, dto.Headers, dto.Auth);
        try
        {
            var body = HasBody(dto.Method) ? BuildHttpContent(dto) : null;
            using var msg = CreateRequestMessage(
                new HttpMethod(dto.Method), finalUrl, finalHeaders, body, dto.HttpVersion);

            var response = await httpClient.SendAsync(
                msg, HttpCompletionOption.ResponseHeadersRead, ct);
            // Stopped before ReadBodyAsync, so a slow body transfer does not change
            // ElapsedMilliseconds.
            sw.Stop();

            // When MaxResponseSizeMb is exceeded, ReadBodyAsync throws InvalidOperationException.
            // The catch below turns that into an error DTO whose body reads "Error: Maximum
            // response size reached (N MB)".
            var (bodyText, bodyTruncated, actualSize) = await ReadBodyAsync(
                response, dto.MaxResponseSizeMb, dto.MaxDisplaySizeMb, ct);
            result = BuildDto(response, bodyText, sw.ElapsedMilliseconds, networkAddresses,
                              bodyTruncated, actualSize);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The result has status 0, "Connection Error" as its text and the message as its body,
            // so callers can tell a transport failure apart from any real HTTP status.
            result = ErrorResponse(ex.InnerException?.Message ?? ex.Message,
                                   sw.ElapsedMilliseconds);
        }

        // Successes and errors alike are saved to history.
        await PersistHistoryAsync(dto, result);
        return result;
    }

    // ── Digest auth ───────────────────────────────────────────────────────

    private async Task<HttpResponseDto> SendWithDigestAuthAsync(
        SendRequestDto dto, Stopwatch sw, CancellationToken ct,
        HttpClient httpClient)
    {
        // Pull username / password out of the auth dict before calling
        string username = "", password = "";
        // If username or password is missing or JSON null, it becomes an empty string, and the
        // digest is still computed.
        if (dto.Auth.HasValue)
        {
            username = dto.Auth.Value.TryGetProperty("username", out var uj)
                ? uj.GetString() ?? "" : "";
            password = dto.Auth.Value.TryGetProperty("password", out var pj)
                ? pj.GetString() ?? "" : "";
        }

        // Round 1 — expect 401
        HttpResponseMessage initial;
        try
        {
            // Round 1 sends dto.Url and dto.Headers unchanged, without AuthApplier, so it only
            // serves to draw the challenge.
            var body = HasBody(dto.Method) ? BuildHttpContent(dto) : null;
            using var msg = CreateRequestMessage(
                new HttpMethod(dto.Method), dto.Url, dto.Headers, body, dto.HttpVersion);
            initial = await httpClient.SendAsync(msg,
                HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return ErrorResponse(ex.InnerException?.Message ?? ex.Message, sw.ElapsedMilliseconds);
        }

        // Only the first WWW-Authenticate value is examined. If a server lists another scheme
        // first, the check below treats the response as having no digest challenge.
        var wwwAuth = initial.Headers.TryGetValues("WWW-Authenticate", out var vals)
            ? vals.FirstOrDefault() ?? "" : "";

        // Any status other than 401, or a 401 without a Digest challenge, ends the exchange after
        // one request and returns round 1's response as the result.
        if (initial.StatusCode != HttpStatusCode.Unauthorized ||
            !wwwAuth.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
        {
            // Not a digest challenge — return as-is
            sw.Stop();
            var (text, truncated, actualSize) = await ReadBodyAsync(initial, dto.MaxResponseSizeMb, dto.MaxDisplaySizeMb, ct);
            return BuildDto(initial, text, sw.ElapsedMilliseconds, null, truncated, actualSize);
        }

        // The challenge has been read; releasing the 401 frees its connection.
        initial.Dispose();

        // Build Authorization header
        var challenge = AuthApplier.ParseDigestChallenge(wwwAuth);
        var uri = new Uri(dto.Url);
        var uriPath = uri.PathAndQuery;
        var authHeader = AuthApplier.BuildDigestHeader(
            dto.Method, uriPath, username, password, challenge);

        // The copy uses a case-insensitive comparer, so an "authorization" entry already in
        // dto.Headers is replaced rather than sent twice.
        var digestHeaders = new Dictionary<string, string>(dto.Headers, StringComparer.OrdinalIgnoreCase)
        {
            ["Authorization"] = authHeader
        };

        // Round 2 — send with auth
        try
        {
            // Round 1's body was disposed along with its message, so a new content object is built
            // from dto for the second send.
            var body = HasBody(dto.Method) ? BuildHttpContent(dto) : null;
            using var msg = CreateRequestMessage(
                new HttpMethod(dto.Method), dto.Url, digestHeaders, body, dto.HttpVersion);
            var final = await httpClient.SendAsync(msg,
                HttpCompletionOption.ResponseHeadersRead, ct);
            sw.Stop();

            var (text, truncated, actualSize) = await ReadBodyAsync(final, dto.MaxResponseSizeMb, dto.MaxDisplaySizeMb, ct);
            return BuildDto(final, text, sw.ElapsedMilliseconds, null, truncated, actualSize);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return ErrorResponse(ex.InnerException?.Message ?? ex.Message, sw.ElapsedMilliseconds);
        }
    }

    // ── HTTP client ───────────────────────────────────────────────────────

    private static HttpClient BuildHttpClient(SendRequestDto dto, Action<NetworkAddresses>? onConnected = null)
    {
        // A new handler is created for each client and disposed with it, so settings such as
        // certificate handling apply to this request alone.
        var handler = new SocketsHttpHandler
        {
            MaxResponseDrainSize = 0, // Support streaming by NOT downloading entire body on unread connections
        };

        // With SslVerification off, the callback accepts every server certificate.
        if (!dto.SslVerification)
        {
            handler.SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = static (_, _, _, _) => true
            };
        }

        if (onConnected != null)
        {
            // Replaces the handler's default connection setup so the connected socket's endpoints
            // can be reported. NoDelay turns off Nagle batching.
            handler.ConnectCallback = async (context, ct) =>
            {
                var socket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.SocketType.Stream,
                    System.Net.Sockets.ProtocolType.Tcp)
                { NoDelay = true };

                try
                {
                    // Host name resolution happens inside ConnectAsync through the DnsEndPoint
                    // given by the handler.
                    await socket.ConnectAsync(context.DnsEndPoint, ct);

                    var localAddresses = ToEndpointInfo(socket.LocalEndPoint);
                    var remoteAddresses = ToEndpointInfo(socket.RemoteEndPoint);
                    
                    onConnected(new NetworkAddresses(localAddresses, remoteAddresses));
                }
                catch
                {
                    // The socket is released on any failure, and the exception is rethrown so the
                    // send itself fails and the caller's catch handles it.
                    socket.Dispose();
                    throw;
                }

                // ownsSocket ties the socket's lifetime to the stream, so closing the connection
                // closes the socket.
                return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
            };
        }

        var client = new HttpClient(handler);
        // Default headers go out only where the request has no value of its own.
        if (dto.SendNoCacheHeader)
            client.DefaultRequestHeaders.CacheControl = new() { NoCache = true };
        return client;
    }

    /// <summary>
    /// Builds one outgoing message. The version string chooses HTTP/1.1, 2 or 3, and with the
    /// default version policy the connection may settle on a lower version, which BuildDto reports
    /// from response.Version.
    /// </summary>
    private static HttpRequestMessage CreateRequestMessage(
        HttpMethod method, string url,
        Dictionary<string, string> headers,
        HttpContent? content,
        string? httpVersion)
    {
        var msg = new HttpRequestMessage(method, url) { Content = content };
        // Any value other than "HTTP/2" or "HTTP/3", including null, gives HTTP/1.1.
        msg.Version = httpVersion switch
        {
            "HTTP/2" => new Version(2, 0),
            "HTTP/3" => new Version(3, 0),
            _        => new Version(1, 1),
        };

        // Headers such as Content-Type are refused as request headers and go to the content
        // headers instead. On a request without a body there is no content, so those headers are
        // dropped.
        foreach (var (key, value) in headers)
        {
            if (!msg.Headers.TryAddWithoutValidation(key, value))
                msg.Content?.Headers.TryAddWithoutValidation(key, value);
        }

        return msg;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static bool HasBody(string method) =>
        method.ToUpperInvariant() is "POST" or "PUT" or "PATCH";

    /// <summary>
    /// Never returns null. An endpoint that is not IP-based gives the placeholder ("?", "?", 0).
    /// </summary>
    private static NetworkEndpointInfo? ToEndpointInfo(System.Net.EndPoint? ep)
    {
        if (ep is System.Net.IPEndPoint ipEp)
        {
            var family = ipEp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
            return new NetworkEndpointInfo(ipEp.Address.ToString(), family, ipEp.Port);
        }
        return new NetworkEndpointInfo("?", "?", 0);
    }

    /// <summary>
    /// Returns the decoded body text, whether it was cut short, and a size in bytes. It enforces
    /// either a hard limit that throws or a display limit that truncates.
    /// </summary>
    private static async Task<(string text, bool bodyTruncated, long actualSizeBytes)> ReadBodyAsync(
        HttpResponseMessage response, int maxResponseSizeMb, int maxDisplaySizeMb, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        // For 1xx responses the method neither reads the body nor applies any limit.
        if (status is >= 100 and <= 199)
        {
            // Informational: ignore content size limits, don't try to read content
            return (string.Empty, false, 0);
        }

        bool isHardLimit = maxResponseSizeMb > 0;
        // A positive MaxResponseSizeMb is a hard limit. Otherwise MaxDisplaySizeMb is a soft
        // limit, and it falls back to 30 MB when not positive. For example, a max of 0 and a
        // display of 5 give a soft limit of 5,242,880 bytes.
        int activeLimitMb = isHardLimit ? maxResponseSizeMb : maxDisplaySizeMb > 0 ? maxDisplaySizeMb : 30;
        // The long literals keep the product out of int overflow; for example, 4096 MB would
        // exceed int.MaxValue.
        long maxBytes = activeLimitMb * 1024L * 1024L;

        var content = response.Content;
        if (content is null)
            return (string.Empty, false, 0);

        // Try to get the actual size from Content-Length header
        long? actualSize = content.Headers.ContentLength;
        // Content-Length normally sits among the content headers, and the response headers are
        // checked only as a fallback.
        if (!actualSize.HasValue && response.Headers.TryGetValues("Content-Length", out var clVals) && 
            long.TryParse(clVals.FirstOrDefault(), out var clVal))
        {
            actualSize = clVal;
        }

        // Rejects an oversized body before any of it is read. This check uses the declared length,
        // which for compressed responses is the encoded size, while the loop below counts decoded
        // bytes.
        if (isHardLimit && actualSize.HasValue && actualSize.Value > maxBytes)
        {
            throw new InvalidOperationException($"Error: Maximum response size reached ({maxResponseSizeMb} MB)");
        }

        var rawStream = await content.ReadAsStreamAsync(ct);
        var encoding = content.Headers.ContentEncoding.LastOrDefault()?.ToLowerInvariant();
        Stream dataStream = encoding switch
        {
            "gzip" => new System.IO.Compression.GZipStream(rawStream, System.IO.Compression.CompressionMode.Decompress),
            "br" => new System.IO.Compression.BrotliStream(rawStream, System.IO.Compression.CompressionMode.Decompress),
            "deflate" => new System.IO.Compression.DeflateStream(rawStream, System.IO.Compression.CompressionMode.Decompress),
            _ => rawStream
        };

        try
        {
            using var memoryStream = new MemoryStream();
            var buffer = new byte[81920];
            int bytesRead;
            long totalBytesRead = 0;

            while ((bytesRead = await dataStream.ReadAsync(buffer, ct)) > 0)
            {
                // The check runs before writing, so the buffer never holds more than maxBytes. A
                // read that would cross the limit is discarded whole, so truncated text can fall
                // short of the limit by up to 81,920 bytes.
                if (totalBytesRead + bytesRead > maxBytes)
                {
                    if (isHardLimit)
                    {
                        throw new InvalidOperationException($"Error: Maximum response size reached ({maxResponseSizeMb} MB)");
                    }
                    else
                    {
                        // Display limit reached: stop downloading, save successfully downloaded memory
                        var partialText = Encoding.UTF8.GetString(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                        // When no length was declared, the reported size counts only the decoded
                        // bytes read before stopping.
                        long totalActualSize = actualSize ?? totalBytesRead;
                        return (partialText, true, totalActualSize);
                    }
                }
                await memoryStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalBytesRead += bytesRead;
            }

            var fullText = Encoding.UTF8.GetString(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
            // Without a declared length, the size is the UTF-8 byte count of the decoded text,
            // which can differ from the bytes received when the body was not valid UTF-8.
            return (fullText, false, actualSize ?? System.Text.Encoding.UTF8.GetByteCount(fullText));
        }
        finally
        {
            // The decoding wrapper is disposed first, then the raw stream. The finally block runs
            // on the truncation return and on the hard-limit throw alike.
            await dataStream.DisposeAsync();
            await rawStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Response headers and content headers are merged into one case-insensitive map, so a content
    /// header overwrites a response header of the same name. Values that repeat are joined with ",
    /// ".
    /// </summary>
    private static HttpResponseDto BuildDto(
        HttpResponseMessage response, string bodyText, long ms, NetworkAddresses? addresses = null,
        bool bodyTruncated = false, long actualSizeBytes = -1)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var kv in response.Headers)
            headers[kv.Key] = string.Join(", ", kv.Value);

        if (response.Content is not null)
            foreach (var kv in response.Content.Headers)
                headers[kv.Key] = string.Join(", ", kv.Value);

        var requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Request headers are read back from the message that produced this response; for digest
        // round 2 that includes the Authorization header.
        if (response.RequestMessage != null)
        {
            foreach (var kv in response.RequestMessage.Headers)
                requestHeaders[kv.Key] = string.Join(", ", kv.Value);
            if (response.RequestMessage.Content?.Headers != null)
            {
                foreach (var kv in response.RequestMessage.Content.Headers)
                    requestHeaders[kv.Key] = string.Join(", ", kv.Value);
            }
        }

        var protocol = response.Version?.ToString() ?? "1.1";
        // The default of -1 means no size was given, so the size is derived from the UTF-8 length
        // of the body text.
        var sizeBytes = actualSizeBytes >= 0 ? actualSizeBytes : Encoding.UTF8.GetByteCount(bodyText);

        return new HttpResponseDto(
            (int)response.StatusCode,
            GetStatusText((int)response.StatusCode),
            headers,
            bodyText,
            ms,
            sizeBytes,
            DateTime.UtcNow.ToString("O"),
            requestHeaders,
            protocol,
            addresses,
            bodyTruncated);
    }

    /// <summary>
    /// Parameters that are not passed keep their record defaults, so an error has no request
    /// headers, protocol or addresses.
    /// </summary>
    private static HttpResponseDto ErrorResponse(string message, long ms) =>
        new(0, "Connection Error",
            new Dictionary<string, string>(),
            message, ms, Encoding.UTF8.GetByteCount(message),
            DateTime.UtcNow.ToString("O"));

    private static HttpContent? BuildHttpContent(SendRequestDto dto)
    {
        // Case-insensitive matching lets JSON keys such as "key" and "value" bind to the record
        // properties.
        var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        switch (dto.BodyType)
        {
            case "form-data":
                var multipart = new MultipartFormDataContent();
                var formData = JsonSerializer.Deserialize<List<FormEntryDto>>(dto.Body ?? "[]", options) ?? new();
                foreach (var entry in formData)
                {
                    if (entry.Type == "file" && !string.IsNullOrEmpty(entry.Value))
                    {
                        // A file value is expected to look like a data URL, and everything after
                        // the first comma is decoded as base64. A file entry with no comma is
                        // skipped. Invalid base64 throws FormatException, and each caller catches
                        // it as a send failure.
                        var commaIdx = entry.Value.IndexOf(',');
                        if (commaIdx >= 0)
                        {
                            var bytes = Convert.FromBase64String(entry.Value[(commaIdx + 1)..]);
                            var bc = new ByteArrayContent(bytes);
                            // Without a FileName the part is named "file".
                            multipart.Add(bc, entry.Key, entry.FileName ?? "file");
                        }
                    }
                    else
                    {
                        multipart.Add(new StringContent(entry.Value ?? ""), entry.Key);
                    }
                }
                return multipart;

            case "urlencoded":
            case "form":
                var pairs = JsonSerializer.Deserialize<List<KvDto>>(dto.Body ?? "[]", options) ?? new();
                // Each pair becomes one name=value entry, form-encoded in list order. Duplicate
                // keys are all kept.
                return new FormUrlEncodedContent(pairs.Select(p => new KeyValuePair<string, string>(p.Key, p.Value)));

            case "json":
            case "raw-json":
                return new StringContent(dto.Body ?? "", Encoding.UTF8, "application/json");

            case "raw-text":
            case "raw":
                return new StringContent(dto.Body ?? "", Encoding.UTF8, "text/plain");

            case "binary":
                if (!string.IsNullOrEmpty(dto.Body))
                {
                    var commaIdx2 = dto.Body.IndexOf(',');
                    if (commaIdx2 >= 0)
                    {
                        var bytes = Convert.FromBase64String(dto.Body[(commaIdx2 + 1)..]);
                        return new ByteArrayContent(bytes) { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream") } };
                    }
                }
                // A binary body that is missing or has no comma is sent as an empty payload rather
                // than failing.
                return new ByteArrayContent(Array.Empty<byte>());

            default:
                // An unknown BodyType is sent as a StringContent with its default plain-text
                // content type.
                return new StringContent(dto.Body ?? "");
        }
    }

    /// <summary>
    /// Shapes of the JSON arrays in dto.Body for the form-data and urlencoded body types.
    /// </summary>
    private record FormEntryDto(string Key, string Value, string? Type, string? FileName);
    private record KvDto(string Key, string Value);

    /// <summary>
    /// Saves the request and response as JSON and keeps about the newest 500 rows, all inside one
    /// transaction. Any failure is discarded, so the caller's result is still returned.
    /// </summary>
    private async Task PersistHistoryAsync(SendRequestDto req, HttpResponseDto res)
    {
        const int MaxJsonSize = 65536; // 64 KB

        // Bodies over 65,536 characters are stored with only their first 65,536 characters. The
        // cut counts characters, not bytes, and the `with` copy leaves the caller's objects
        // untouched.
        var reqToStore = (req.Body?.Length ?? 0) > MaxJsonSize ? req with { Body = req.Body![..MaxJsonSize] } : req;
        var resToStore = res.Body.Length > MaxJsonSize ? res with { Body = res.Body[..MaxJsonSize] } : res;

        try
        {
            await using var transaction = await _db.Database.BeginTransactionAsync();

            var entry = new HistoryEntry
            {
                RequestJson  = JsonSerializer.Serialize(reqToStore),
                ResponseJson = JsonSerializer.Serialize(resToStore),
                Timestamp    = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                RequestId    = req.RequestId
            };

            _db.History.Add(entry);
            await _db.SaveChangesAsync();

            // 500-entry cap — retention limit
            const int MaxHistory = 500;
            // Sorted newest first, skipping 500 rows lands on the 501st newest entry. With 502
            // rows that is the second oldest, and it and every row at or below its Id are deleted.
            var oldest = await _db.History
                .OrderByDescending(h => h.Timestamp)
                .Skip(MaxHistory)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            if (oldest is not null)
            {
                var cutoff = oldest.Id;
                await _db.History
                    .Where(h => h.Id.CompareTo(cutoff) <= 0)
                    .ExecuteDeleteAsync();
            }

            // The insert and the prune commit together, so a failed prune also rolls back the new
            // entry.
            await transaction.CommitAsync();
        }
        catch { }
    }

    /// <summary>
    /// Codes outside the table get a generic label; for example, 299 gives "HTTP 299".
    /// </summary>
    private static string GetStatusText(int code) => code switch
    {
        100 => "Continue",
        101 => "Switching Protocols",
        102 => "Processing",
        103 => "Early Hints",
        200 => "OK",
        201 => "Created",
        202 => "Accepted",
        203 => "Non-Authoritative Information",
        204 => "No Content",
        205 => "Reset Content",
        206 => "Partial Content",
        207 => "Multi-Status",
        208 => "Already Reported",
        226 => "IM Used",
        300 => "Multiple Choices",
        301 => "Moved Permanently",
        302 => "Found",
        303 => "See Other",
        304 => "Not Modified",
        305 => "Use Proxy",
        307 => "Temporary Redirect",
        308 => "Permanent Redirect",
        400 => "Bad Request",
        401 => "Unauthorized",
        402 => "Payment Required",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        406 => "Not Acceptable",
        407 => "Proxy Authentication Required",
        408 => "Request Timeout",
        409 => "Conflict",
        410 => "Gone",
        411 => "Length Required",
        412 => "Precondition Failed",
        413 => "Payload Too Large",
        414 => "URI Too Long",
        415 => "Unsupported Media Type",
        416 => "Range Not Satisfiable",
        417 => "Expectation Failed",
        418 => "I'm a Teapot",
        421 => "Misdirected Request",
        422 => "Unprocessable Entity",
        423 => "Locked",
        424 => "Failed Dependency",
        425 => "Too Early",
        426 => "Upgrade Required",
        428 => "Precondition Required",
        429 => "Too Many Requests",
        431 => "Request Header Fields Too Large",
        451 => "Unavailable For Legal Reasons",
        500 => "Internal Server Error",
        501 => "Not Implemented",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        504 => "Gateway Timeout",
        505 => "HTTP Version Not Supported",
        506 => "Variant Also Negotiates",
        507 => "Insufficient Storage",
        508 => "Loop Detected",
        509 => "Bandwidth Limit Exceeded",
        510 => "Not Extended",
        511 => "Network Authentication Required",
        520 => "Web Server Returned an Unknown Error",
        521 => "Web Server Is Down",
        522 => "Connection Timed Out",
        523 => "Origin Is Unreachable",
        524 => "A Timeout Occurred",
        525 => "SSL Handshake Failed",
        526 => "Invalid SSL Certificate",
        527 => "Railgun Error",
        530 => "Site Is Frozen",
        561 => "Unauthorized",
        _   => $"HTTP {code}",
    };
}
