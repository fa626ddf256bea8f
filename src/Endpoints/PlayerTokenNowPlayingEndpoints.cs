/*
 * Maps a GET endpoint that fetches now-playing data from the proxy URL in configuration and
 * returns it, optionally cutting the album images down to the one nearest a requested width.
 * QueryBuilder turns the optional track argument into a query string with a fixed player value,
 * and that string is appended to the proxy URL. Failures in the proxy call become 502, and a JSON
 * null body becomes 204.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Picofetch.Api.Endpoints;

public static class PlayerTokenNowPlayingEndpoints
{
    extension(WebApplication app)
    {
        public WebApplication MapPlayerTokenNowPlayingEndpoints()
        {
            app.MapGet("/token-now-playing",
                async Task<Results<Ok<NowPlayingResponse>, StatusCodeHttpResult, ProblemHttpResult>> (
                    [FromQuery(Name = "image")]
                    int? imageSize,
                    [FromQuery(Name = "track")]
                    string? trackIdOrUrl,
                    [FromServices] IHttpClientFactory httpClientFactory,
                    CancellationToken cancellationToken) =>
                {
                    // This is read on every request, and a missing or empty value returns a 500
                    // problem before any outbound call.
                    var proxyUrl = app.Configuration["PROXY_URL"];
                    if (string.IsNullOrEmpty(proxyUrl))
                    {
                        return TypedResults.Problem(
                            detail: "PROXY_URL is not configured on the server.",
                            statusCode: StatusCodes.Status500InternalServerError);
                    }

                    var httpClient = httpClientFactory.CreateClient("spotify-proxy");

                    NowPlayingResponse? nowPlaying;
                    try
                    {
                        // QueryBuilder's result starts with "?", so PROXY_URL should end at a path
                        // with no query string of its own.
                        nowPlaying = await httpClient.GetFromJsonAsync(proxyUrl + QueryBuilder(trackIdOrUrl, "player"),
                            NowPlayingJsonContext.Default.NowPlayingResponse, cancellationToken);
                    }
                    catch (HttpRequestException)
                    {
                        // GetFromJsonAsync throws HttpRequestException on transport errors and on
                        // non-success status codes, so both become 502.
                        return TypedResults.StatusCode(StatusCodes.Status502BadGateway);
                    }

                    if (nowPlaying is null)
                    {
                        return TypedResults.StatusCode(StatusCodes.Status204NoContent);
                    }

                    // The pattern rejects null, zero and negative sizes. For example, widths 640,
                    // 300 and 64 with image=200 give distances 440, 100 and 136, so only the
                    // 300-wide image is kept.
                    if (imageSize is > 0)
                    {
                        nowPlaying.Item.Album.Images =
                        [
                            nowPlaying.Item.Album.Images
                                .OrderBy(i => Math.Abs(i.Width - imageSize.Value))
                                .First()
                        ];
                    }

                    return TypedResults.Ok(nowPlaying);
                });

            return app;
        }
    }

    /// <summary>
    /// HttpUtility's collection URL-encodes its values when converted to a string;
    /// "spotify:track:abc" yields "?player=player&amp;track=abc".
    /// </summary>
    private static string QueryBuilder(string? track, string player)
    {
        var query = HttpUtility.ParseQueryString(string.Empty);
        query.Add("player", player);

        if (string.IsNullOrWhiteSpace(track))
        {
            return "?" + query;
        }

        // Support "https://open.spotify.com/track/<id>?...", "spotify:track:<id>", or a bare ID.
        if (Uri.TryCreate(track, UriKind.Absolute, out var uri) && uri.Host == "open.spotify.com")
        {
            // AbsolutePath excludes the query, so "/track/abc?si=x" yields "abc"; an empty path
            // keeps the original string.
            track = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? track;
        }
        else
        {
            // With no colon, the value is taken as a bare ID unchanged.
            var colon = track.LastIndexOf(':');
            if (colon >= 0)
            {
                track = track[(colon + 1)..];
            }
        }

        query.Add("track", track);

        return "?" + query;
    }
}
