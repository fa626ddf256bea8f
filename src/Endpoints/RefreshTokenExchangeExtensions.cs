/*
 * Maps GET /refresh, which posts a refresh_token grant with the caller's client credentials as
 * form data to TokenUrl plus "/api/token". It returns the parsed RefreshResponse as JSON. A
 * non-success upstream status gives 400, and an unsuccessful capture by
 * Queries.CaptureHttpResponse gives 500.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Picofetch.Api.Endpoints;

public static class RefreshTokenExchangeExtensions
{
    extension(WebApplication app)
    {
        public WebApplication MapTokenExchangeEndpoints()
        {
            // AsParameters binds each RefreshRequest property from the request, which for this GET
            // means query values.
            app.MapGet("/refresh", async Task<Results<JsonHttpResult<RefreshResponse>, BadRequest, InternalServerError>>([AsParameters] RefreshRequest request,
                [FromServices] IHttpClientFactory httpClientFactory, CancellationToken cancellationToken) =>
            {
                var httpClient = httpClientFactory.CreateClient();
                // TokenUrl is concatenated as given, so a trailing slash would produce
                // "//api/token".
                var exchangeRequest = new HttpRequestMessage(HttpMethod.Post, request.TokenUrl + "/api/token")
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "client_id", request.ClientId },
                        { "client_secret", request.ClientSecret },
                        { "refresh_token", request.RefreshToken },
                        { "grant_type", "refresh_token" }
                    })
                };

                var response = await httpClient.SendAsync(exchangeRequest, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return TypedResults.BadRequest();
                }

                var result = await Queries.CaptureHttpResponse<RefreshResponse>(response);

                // Value is only read after Success is checked.
                return !result.Success ? TypedResults.InternalServerError() : TypedResults.Json(result.Value!);
            });

            return app;
        }
    }
}
