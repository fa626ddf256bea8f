using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Stubs;

namespace Tests;

/// <summary>The API pointed at the stand-in for the music service, both on 127.0.0.1.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public WebApplication Stub = null!;
    public ApiFactory Api = null!;
    public HttpClient Client = null!;
    /// <summary>
    /// The /refresh exchange below is given the stub's base URL instead of this one and still gets
    /// a token.
    /// </summary>
    public string TokenUrl => Stub.Url() + "/api/token";

    public async Task InitializeAsync()
    {
        Stub = await Support.StartStubAsync();
        // Points the API at the stub's now-playing route, and without it the route answers 500
        // naming PROXY_URL, as Now_playing_errors checks.
        Api = new ApiFactory(Stub.Url() + "/now-playing");
        Client = Api.CreateClient();
    }

    public async Task DisposeAsync()
    {
        Api.Dispose();
        await Stub.DisposeAsync();
    }
}

public class MusicServiceTests(StubFixture f) : IClassFixture<StubFixture>
{
    private const string Track = "7ouMYWpwJ422jRcDASZB7P";

    /// <summary>
    /// A bare id, a track URI and a share link with a query all have to resolve to the same track
    /// id.
    /// </summary>
    [Theory]
    [InlineData(Track)]
    [InlineData("spotify:track:" + Track)]
    [InlineData("https://open.spotify.com/track/" + Track + "?si=abc")]
    public async Task Now_playing_answers_the_track_with_the_nearest_image(string track)
    {
        // image=70 keeps the single image nearest 70 px wide, and of the stub's 640, 300 and 64,
        // the 64 is nearest (6 away, against 230).
        var playing = await f.Client.GetJson($"/token-now-playing?image=70&track={Uri.EscapeDataString(track)}");

        Assert.Equal(Track, playing.GetProperty("item").Str("id"));
        var images = playing.GetProperty("item").GetProperty("album").GetProperty("images");
        Assert.Equal(64, Assert.Single(images.EnumerateArray()).GetProperty("width").GetInt32());
    }

    [Fact]
    public async Task Now_playing_without_track_answers_the_current_one()
    {
        var playing = await f.Client.GetJson("/token-now-playing");

        var item = playing.GetProperty("item");
        Assert.Contains(StubApp.Catalogue, t => t.Id == item.Str("id"));
        // Without a track, the stub picks the track from elapsed time, so only the membership and
        // range checks are stable, and without image all three sizes come back.
        Assert.InRange(playing.GetProperty("progressMs").GetInt64(), 0, item.GetProperty("durationMs").GetInt64());
        Assert.Equal(3, item.GetProperty("album").GetProperty("images").GetArrayLength());
    }

    [Fact]
    public async Task Now_playing_errors()
    {
        using var unconfigured = new ApiFactory();
        var noProxy = await unconfigured.CreateClient().GetAsync("/token-now-playing");
        Assert.Equal(HttpStatusCode.InternalServerError, noProxy.StatusCode);
        Assert.Contains("PROXY_URL", await noProxy.Content.ReadAsStringAsync());

        // The stub answers 404 for an unknown track, and the API turns that into 502.
        Assert.Equal(HttpStatusCode.BadGateway, (await f.Client.GetAsync("/token-now-playing?track=unknown")).StatusCode);
    }

    private async Task<string> StubRefreshToken()
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["client_id"] = "demo-client", ["client_secret"] = "demo-secret",
            ["username"] = "demo", ["password"] = "demo-password", ["scope"] = "read"
        });
        var answer = await new HttpClient().PostAsync(f.TokenUrl, form);
        return (await answer.Json()).Str("refresh_token");
    }

    [Fact]
    public async Task Refresh_exchange_answers_a_new_access_token()
    {
        var refreshToken = await StubRefreshToken();
        string Query(string secret, string tokenUrl) =>
            $"/refresh?tokenUrl={Uri.EscapeDataString(tokenUrl)}&clientId=demo-client&clientSecret={secret}&refreshToken={refreshToken}";

        var fresh = await f.Client.GetJson(Query("demo-secret", f.Stub.Url()));
        // The stub's access token is 24 random bytes in hex, which gives 48 characters, and read
        // is the scope stored with the refresh token.
        Assert.Equal(48, fresh.Str("accessToken").Length);
        Assert.Equal("read", fresh.Str("scope"));

        // With a wrong secret the stub answers invalid_client, and the exchange also answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Client.GetAsync(Query("wrong", f.Stub.Url()))).StatusCode);

        // A token route that answers plain text instead of JSON makes the exchange answer 500.
        await using var notJson = await Support.StartServerAsync(a => a.MapPost("/api/token", () => "not json"));
        Assert.Equal(HttpStatusCode.InternalServerError, (await f.Client.GetAsync(Query("demo-secret", notJson.Url()))).StatusCode);
    }

    [Fact]
    public async Task OAuth2_fetches_and_refreshes_tokens()
    {
        object Request(string grantType, string secret = "demo-secret") => new
        {
            tokenUrl = f.TokenUrl, grantType, clientId = "demo-client", clientSecret = secret, scope = "read",
            username = "demo", userPassword = "demo-password"
        };

        var client = await f.Client.PostJson("/api/oauth2/token", Request("client_credentials"));
        Assert.False(string.IsNullOrEmpty(client.Str("accessToken")));

        var user = await f.Client.PostJson("/api/oauth2/token", Request("password"));
        // The refresh token comes from the password grant, the only grant for which the stub
        // issues one.
        var refreshed = await f.Client.PostJson("/api/oauth2/refresh", new
        {
            tokenUrl = f.TokenUrl, clientId = "demo-client", clientSecret = "demo-secret", refreshToken = user.Str("refreshToken")
        });
        Assert.NotEqual(user.Str("accessToken"), refreshed.Str("accessToken"));
        Assert.Equal(3600, refreshed.GetProperty("expiresIn").GetInt32());

        // A refused client makes the endpoint answer 502, with the stub's 400 named in the problem
        // detail.
        var refused = await f.Client.PostAsJsonAsync("/api/oauth2/token", Request("client_credentials", "wrong"));
        Assert.Equal(HttpStatusCode.BadGateway, refused.StatusCode);
        Assert.Contains("400", (await refused.Json()).Str("detail"));
    }
}
