/*
 * Maps two POST routes under /api/oauth2 that hand the body to OAuth2Service and answer its token
 * with 200. An HttpRequestException from the service becomes a 502 problem whose detail is the
 * exception message. The tests rely on this: a token server's 400 reaches the caller as a 502 with
 * "400" in the detail.
 */
using Picofetch.Api.Services;

namespace Picofetch.Api.Endpoints;

public static class OAuth2Endpoints
{
    public static void MapOAuth2Endpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/oauth2")
            .WithTags("OAuth2");

        group.MapPost("/token", async (OAuth2TokenRequest req, OAuth2Service oauth, CancellationToken ct) =>
        {
            try { return Results.Ok(await oauth.FetchTokenAsync(req, ct)); }
            catch (HttpRequestException ex) { return Results.Problem(ex.Message, statusCode: StatusCodes.Status502BadGateway); }
        })
        .WithName("FetchOAuth2Token");

        group.MapPost("/refresh", async (RefreshRequest req, OAuth2Service oauth, CancellationToken ct) =>
        {
            try { return Results.Ok(await oauth.RefreshTokenAsync(req.TokenUrl, req.ClientId, req.ClientSecret, req.RefreshToken, ct)); }
            catch (HttpRequestException ex) { return Results.Problem(ex.Message, statusCode: StatusCodes.Status502BadGateway); }
        })
        .WithName("RefreshOAuth2Token");
    }
}
