/*
 * Obtains OAuth2 tokens by posting form-encoded grant requests to a token endpoint and reading the
 * JSON reply into OAuth2TokenResponse. FetchTokenAsync builds the form from a request object, and
 * RefreshTokenAsync exchanges a refresh token. Both methods share one static HttpClient and one
 * set of serializer options.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Picofetch.Api.Services;

public record OAuth2TokenResponse(string AccessToken, string RefreshToken, int ExpiresIn, string TokenType);

public class OAuth2Service
{
    /// <summary>
    /// One static client is reused by every call on every instance of this service.
    /// </summary>
    private static readonly HttpClient _http = new();
    /// <summary>
    /// The snake_case policy lets reply fields such as access_token and expires_in bind to
    /// AccessToken and ExpiresIn.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public async Task<OAuth2TokenResponse> FetchTokenAsync(OAuth2TokenRequest req, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = req.GrantType,
            ["client_id"] = req.ClientId,
            ["client_secret"] = req.ClientSecret,
            ["scope"] = req.Scope
        };

        // Only the password grant adds user credentials, and a null username or password is sent
        // as an empty string.
        if (req.GrantType == "password")
        {
            form["username"] = req.Username ?? "";
            form["password"] = req.UserPassword ?? "";
        }

        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync(req.TokenUrl, content, ct);
        // A non-success status throws HttpRequestException here, so the reply body is never parsed
        // as a token.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<OAuth2TokenResponse>(_jsonOpts, ct);
    }

    public async Task<OAuth2TokenResponse> RefreshTokenAsync(
        string tokenUrl, string clientId, string clientSecret, string refreshToken,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["refresh_token"] = refreshToken
        };
        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync(tokenUrl, content, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OAuth2TokenResponse>(_jsonOpts, ct)!;
    }
}
