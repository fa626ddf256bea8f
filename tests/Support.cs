/*
 * Test helpers that host the real Program against a fresh SQLite file per factory, optionally
 * setting PROXY_URL, and start throwaway loopback Kestrel servers. Extension methods then read
 * their bound address and send or parse JSON.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace Tests;

/// <summary>The real Program, each factory with its own temporary SQLite file.</summary>
public class ApiFactory(string? proxyUrl = null) : WebApplicationFactory<Program>
{
    /// <summary>
    /// A GUID in the name keeps concurrent factories from sharing one database file.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"api-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_dbPath}");
        if (proxyUrl is not null)
            builder.UseSetting("PROXY_URL", proxyUrl);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep the file open, so clearing pools first lets the
        // delete succeed.
        SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }
}

public static class Support
{
    /// <summary>Starts a small Kestrel app on 127.0.0.1, port 0.</summary>
    public static async Task<WebApplication> StartServerAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port, which Url reads back after startup.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    public static async Task<WebApplication> StartStubAsync()
    {
        var stub = Stubs.StubApp.Build(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        return stub;
    }

    /// <summary>
    /// The real port is known only once the app has started.
    /// </summary>
    public static string Url(this WebApplication app) => app.Urls.First();

    public static async Task<JsonElement> Json(this HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<JsonElement> GetJson(this HttpClient client, string url) =>
        await (await client.GetAsync(url)).Json();

    public static async Task<JsonElement> PostJson(this HttpClient client, string url, object body) =>
        await (await client.PostAsJsonAsync(url, body)).Json();

    /// <summary>
    /// Strings give their value; other kinds give raw JSON text.
    /// </summary>
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).ToString();
}
