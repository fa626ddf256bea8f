using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Picofetch.Api.Services;

/// <summary>
/// Turns a request's auth JSON into the headers and URL that go out. Digest is not applied here:
/// it needs the server's challenge, so ProxyService sends it in two rounds with the helpers below.
/// </summary>
public static class AuthApplier
{
    public static (Dictionary<string, string> Headers, string Url) Apply(
        string method, string url, Dictionary<string, string> headers, JsonElement? auth)
    {
        // A copy, so the request's own dictionary stays as it was sent.
        var result = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        if (auth is not { ValueKind: JsonValueKind.Object } a)
            return (result, url);

        switch (Field(a, "type"))
        {
            case "basic":
                var raw = $"{Field(a, "username")}:{Field(a, "password")}";
                result["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
                break;
            case "bearer":
                result["Authorization"] = "Bearer " + Field(a, "token");
                break;
            case "oauth2":
                result["Authorization"] = "Bearer " + Field(a, "accessToken");
                break;
            case "apikey":
                var key = Field(a, "key");
                if (Field(a, "in") == "query")
                    url += (url.Contains('?') ? "&" : "?") +
                           Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(Field(a, "value"));
                else
                    result[key] = Field(a, "value");
                break;
        }

        return (result, url);
    }

    /// <summary>
    /// The parameters of a "Digest realm=..., nonce=..." challenge. A quoted value may hold commas.
    /// </summary>
    public static Dictionary<string, string> ParseDigestChallenge(string header)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var text = header.StartsWith("Digest", StringComparison.OrdinalIgnoreCase) ? header[6..] : header;
        foreach (Match m in Regex.Matches(text, @"([\w-]+)\s*=\s*(?:""((?:[^""\\]|\\.)*)""|([^\s,]+))"))
            values[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        return values;
    }

    /// <summary>
    /// The Digest credentials of RFC 7616 for qop "auth" (or no qop), with MD5 (the default) or
    /// SHA-256.
    /// </summary>
    public static string BuildDigestHeader(
        string method, string uriPath, string username, string password, Dictionary<string, string> challenge)
    {
        var realm = challenge.GetValueOrDefault("realm", "");
        var nonce = challenge.GetValueOrDefault("nonce", "");
        var algorithm = challenge.GetValueOrDefault("algorithm", "MD5");
        Func<string, string> hash = algorithm.Equals("SHA-256", StringComparison.OrdinalIgnoreCase)
            ? s => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)))
            : s => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

        var ha1 = hash($"{username}:{realm}:{password}");
        var ha2 = hash($"{method.ToUpperInvariant()}:{uriPath}");
        var useQop = challenge.TryGetValue("qop", out var qop) &&
                     qop.Split(',', StringSplitOptions.TrimEntries).Contains("auth");
        var cnonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        const string nc = "00000001";

        var response = useQop
            ? hash($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")
            : hash($"{ha1}:{nonce}:{ha2}");

        var header = new StringBuilder(
            $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uriPath}\", " +
            $"algorithm={algorithm}, response=\"{response}\"");
        if (useQop)
            header.Append($", qop=auth, nc={nc}, cnonce=\"{cnonce}\"");
        if (challenge.TryGetValue("opaque", out var opaque))
            header.Append($", opaque=\"{opaque}\"");
        return header.ToString();
    }

    private static string Field(JsonElement auth, string name) =>
        auth.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
