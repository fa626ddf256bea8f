/*
 * Checks what each proxy send leaves in history: the order, the filters, the bodyless view, lookup
 * by id, clearing and the cap of 500 entries. Sends go through /api/proxy/send either to a local
 * target or to DeadPort. A refused connection at DeadPort still yields a history entry with status
 * code 0.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Picofetch.Api.Data;
using Picofetch.Core.Models;

namespace Tests;

public class HistoryTests
{
    /// <summary>
    /// Builds a send body with empty headers and a raw-text body, and the requestId groups entries
    /// for the requestId filter.
    /// </summary>
    private static object Send(string url, string? requestId = null, string method = "GET", string body = "") =>
        new { method, url, headers = new { }, body, bodyType = "raw-text", requestId };

    /// <summary>A port on 127.0.0.1 where nothing listens.</summary>
    public static int DeadPort()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener frees it again. A
        // connection to that port is then refused unless something else takes it in the meantime.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Sends_are_kept_newest_first_and_filtered()
    {
        await using var target = await Support.StartServerAsync(a => a.MapPost("/", () => "pong"));
        using var api = new ApiFactory();
        var c = api.CreateClient();
        await c.PostJson("/api/proxy/send", Send(target.Url(), "r1", "POST", "secret body"));
        await c.PostJson("/api/proxy/send", Send(target.Url(), "r1", "POST"));
        // A refused connection comes back as a normal answer rather than an error: status 0 with
        // Connection Error, and it is still stored in history.
        var failed = await c.PostJson("/api/proxy/send", Send($"http://127.0.0.1:{DeadPort()}/", "r2"));
        Assert.Equal(0, failed.GetProperty("statusCode").GetInt32());
        Assert.Equal("Connection Error", failed.Str("statusText"));

        var all = await c.GetJson("/api/history");
        Assert.Equal(3, all.GetArrayLength());
        // Entries are newest first, so the failed send sits at index 0 and the first POST with its
        // body at index 2. Names inside the stored JSON are PascalCase, unlike the camelCase outer
        // fields.
        Assert.Equal(0, all[0].GetProperty("responseJson").GetProperty("StatusCode").GetInt32());
        Assert.Equal("secret body", all[2].GetProperty("requestJson").Str("Body"));
        Assert.Equal(1, (await c.GetJson("/api/history?limit=1")).GetArrayLength());
        Assert.Equal(2, (await c.GetJson("/api/history?requestId=r1")).GetArrayLength());

        // bodyless removes Body from both stored JSON documents but still answers every entry.
        var bodyless = (await c.GetJson("/api/history?bodyless=true"))[2];
        Assert.False(bodyless.GetProperty("requestJson").TryGetProperty("Body", out _));
        Assert.False(bodyless.GetProperty("responseJson").TryGetProperty("Body", out _));

        var one = await c.GetJson($"/api/history/{all[2].Str("id")}");
        Assert.Equal("pong", one.GetProperty("responseJson").Str("Body"));
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/history/{Guid.NewGuid()}")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync("/api/history")).StatusCode);
        Assert.Equal(0, (await c.GetJson("/api/history")).GetArrayLength());
    }

    [Fact]
    public async Task History_keeps_the_newest_500()
    {
        using var api = new ApiFactory();
        var seeded = new List<Guid>();
        using (var scope = api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            for (var i = 0; i < 500; i++)
            {
                // A millisecond apart, as sends are, so that Id order follows time.
                await Task.Delay(2);
                var entry = new HistoryEntry { RequestJson = "{}", ResponseJson = "{}", Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                db.History.Add(entry);
                seeded.Add(entry.Id);
            }
            await db.SaveChangesAsync();
        }

        var c = api.CreateClient();
        // One more send makes 501 entries, and the retention trims back to 500.
        await c.PostJson("/api/proxy/send", Send($"http://127.0.0.1:{DeadPort()}/"));

        var all = (await c.GetJson("/api/history?limit=1000")).EnumerateArray().Select(e => e.GetProperty("id").GetGuid()).ToList();
        Assert.Equal(500, all.Count);
        // Index 0 is the new send, and the other 499 reversed equal seeded[1..], so only the
        // oldest entry, seeded[0], was dropped.
        Assert.Equal(seeded[1..], all[1..].AsEnumerable().Reverse());
    }
}
