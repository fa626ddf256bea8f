// Stand-in for the music service's now-playing proxy and its token server, which these machines
// cannot reach. It is not the real service: a small catalogue played on the stub's own clock, and
// one client and one user taken from configuration (Client:Id, Client:Secret, User:Name,
// User:Password). It has no top-level statements, so tests can start it beside the API.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Stubs;

public record StubTrack(string Id, string Name, string Artist, string Album, long DurationMs);

public static class StubApp
{
    public static readonly StubTrack[] Catalogue =
    [
        new("4uLU6hMCjMI75M1A2tKUQC", "Morning Drive", "The Loopbacks", "Localhost Sessions", 215_000),
        new("7ouMYWpwJ422jRcDASZB7P", "Port Zero", "The Loopbacks", "Localhost Sessions", 187_000),
        new("0VjIjW4GlUZAMYd2vXMi3b", "Slow Handshake", "Nadia Keepalive", "Three-Way", 242_000),
    ];

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var started = DateTime.UtcNow;
        var refreshTokens = new ConcurrentDictionary<string, string>(); // refresh token -> scope
        string Setting(string key, string fallback) => app.Configuration[key] ?? fallback;

        app.MapGet("/now-playing", (string? player, string? track) =>
        {
            long progress = 0;
            StubTrack? current;
            if (!string.IsNullOrEmpty(track))
            {
                current = Catalogue.FirstOrDefault(t => t.Id == track);
                if (current is null) return Results.NotFound(new { error = "unknown track" });
            }
            else
            {
                // The catalogue plays in a loop from the time the stub started.
                progress = (long)(DateTime.UtcNow - started).TotalMilliseconds % Catalogue.Sum(t => t.DurationMs);
                current = Catalogue[0];
                foreach (var t in Catalogue)
                {
                    current = t;
                    if (progress < t.DurationMs) break;
                    progress -= t.DurationMs;
                }
            }

            return Results.Ok(new
            {
                is_playing = true,
                progress_ms = progress,
                item = new
                {
                    id = current.Id,
                    name = current.Name,
                    duration_ms = current.DurationMs,
                    artists = new[] { new { name = current.Artist } },
                    album = new
                    {
                        name = current.Album,
                        images = new[] { 640, 300, 64 }.Select(w => new
                        {
                            url = $"https://images.example/{current.Id}/{w}.jpg",
                            height = w,
                            width = w
                        })
                    }
                }
            });
        });

        app.MapPost("/api/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != Setting("Client:Id", "demo-client") ||
                form["client_secret"] != Setting("Client:Secret", "demo-secret"))
                return Results.BadRequest(new { error = "invalid_client" });

            string? scope = form["scope"];
            string? refreshToken = null;
            switch (form["grant_type"].ToString())
            {
                case "password":
                    if (form["username"] != Setting("User:Name", "demo") ||
                        form["password"] != Setting("User:Password", "demo-password"))
                        return Results.BadRequest(new { error = "invalid_grant" });
                    refreshToken = NewToken();
                    refreshTokens[refreshToken] = scope ?? "";
                    break;
                case "client_credentials":
                    break;
                // A refresh answers the scope stored with the token and overwrites any scope sent
                // with the request, whereas an RFC 6749 server lets a refresh request ask for a
                // narrower scope than was granted.
                case "refresh_token":
                    if (!refreshTokens.TryGetValue(form["refresh_token"].ToString(), out scope))
                        return Results.BadRequest(new { error = "invalid_grant" });
                    break;
                default:
                    return Results.BadRequest(new { error = "unsupported_grant_type" });
            }

            return Results.Ok(new
            {
                access_token = NewToken(),
                token_type = "Bearer",
                expires_in = 3600,
                scope,
                refresh_token = refreshToken
            });
        });

        return app;
    }

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}
