/*
 * Drives the environment endpoints over HTTP: create, update by PUT, activate, deactivate and
 * delete. After each switch it checks that no more than one environment is active.
 */
using System.Net;
using System.Net.Http.Json;

namespace Tests;

public class EnvironmentTests
{
    [Fact]
    public async Task Environments_are_kept_and_only_one_is_active()
    {
        using var api = new ApiFactory();
        var c = api.CreateClient();
        var prod = (await c.PostJson("/api/environments", new { name = "prod", variablesJson = "[]" })).Str("id");
        var dev = (await c.PostJson("/api/environments", new { name = "dev" })).Str("id");

        var updated = await (await c.PutAsJsonAsync($"/api/environments/{dev}", new { name = "dev2", variablesJson = "[{\"key\":\"host\"}]" })).Json();
        Assert.Equal("[{\"key\":\"host\"}]", updated.Str("variablesJson"));

        // Reads the whole list again on each call and keeps the names whose isActive is true.
        async Task<string[]> Active() =>
            (await c.GetJson("/api/environments")).EnumerateArray()
                .Where(e => e.GetProperty("isActive").GetBoolean()).Select(e => e.Str("name")).ToArray();

        // Activating dev after prod leaves only dev active, and activating dev a second time keeps
        // it active instead of toggling it off.
        await c.PostAsync($"/api/environments/{prod}/activate", null);
        await c.PostAsync($"/api/environments/{dev}/activate", null);
        Assert.Equal(["dev2"], await Active());
        await c.PostAsync($"/api/environments/{dev}/activate", null);
        Assert.Equal(["dev2"], await Active());
        await c.PostAsync("/api/environments/deactivate", null);
        Assert.Empty(await Active());

        // Once prod is deleted, its id answers 404 both to activate and to update.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/environments/{prod}")).StatusCode);
        Assert.Equal(["dev2"], (await c.GetJson("/api/environments")).EnumerateArray().Select(e => e.Str("name")));
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsync($"/api/environments/{prod}/activate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.PutAsJsonAsync($"/api/environments/{prod}", new { name = "x" })).StatusCode);
    }
}
