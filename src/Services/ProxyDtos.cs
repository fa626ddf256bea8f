/*
 * These records carry a proxied HTTP request and the response that describes its outcome.
 */
namespace Picofetch.Api.Services;

/// <summary>
/// Only Method, Url, Headers, Body and BodyType are required, and the other options take the
/// defaults shown when they are omitted.
/// </summary>
public record SendRequestDto(
    string Method,
    string Url,
    Dictionary<string, string> Headers,
    string Body,
    string BodyType,
    System.Text.Json.JsonElement? Auth = null,
    string? RequestId = null,
    string HttpVersion = "HTTP/1.1",
    int TimeoutMs = 0,
    int MaxResponseSizeMb = 50,
    bool SslVerification = true,
    bool SendNoCacheHeader = true,
    int MaxDisplaySizeMb = 30);

/// <summary>
/// The body size is given in bytes, while the request's size limits are given in megabytes.
/// </summary>
public record HttpResponseDto(
    int StatusCode,
    string StatusText,
    Dictionary<string, string> Headers,
    string Body,
    long DurationMs,
    long SizeBytes,
    string Timestamp,
    Dictionary<string, string>? ActualRequestHeaders = null,
    string? ActualHttpVersion = null,
    NetworkAddresses? Addresses = null,
    bool BodyTruncated = false);
