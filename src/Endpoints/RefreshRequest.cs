/*
 * Holds the four query values that the /refresh endpoint binds and forwards.
 */
namespace Picofetch.Api.Endpoints;

public record RefreshRequest(
    string TokenUrl,
    string ClientId,
    string ClientSecret,
    string RefreshToken
);
