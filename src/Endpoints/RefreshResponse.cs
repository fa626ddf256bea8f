/*
 * A refreshed token's fields, where Scope is optional and defaults to null.
 */
namespace Picofetch.Api.Endpoints;

public record RefreshResponse(
    string AccessToken,
    string TokenType,
    int ExpiresIn,
    string? Scope = null
);
