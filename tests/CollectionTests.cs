/*
 * Drives the collection endpoints over HTTP, with a fresh ApiFactory for each test. The tests
 * create nested collections and saved requests, move a request between collections, patch settings
 * and parents, and delete a subtree. Each test builds its tree through Create, which posts a name
 * and an optional parent and keeps the id the API answers, so later calls use ids the API chose.
 */
using System.Net;
using System.Net.Http.Json;

namespace Tests;

public class CollectionTests
{
    private static async Task<string> Create(HttpClient c, string name, string? parentId = null) =>
        (await c.PostJson("/api/collections", new { name, parentId })).Str("id");

    [Fact]
    public async Task Collections_are_created_listed_and_hold_requests()
    {
        using var api = new ApiFactory();
        var c = api.CreateClient();
        var root = await Create(c, "Root");
        var child = await Create(c, "Child", root);

        // A parent id that names no collection is refused with 404 and is not stored as a dangling
        // ParentId.
        var orphan = await c.PostAsJsonAsync("/api/collections", new { name = "Orphan", parentId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NotFound, orphan.StatusCode);
        Assert.Equal(["Child", "Root"], (await c.GetJson("/api/collections/simple")).EnumerateArray().Select(e => e.Str("name")));

        // The body carries an id chosen by the client, and the 201 answers the whole collection,
        // whose requests array has the new request first.
        var created = await c.PostAsJsonAsync($"/api/collections/{child}/requests",
            new { id = Guid.NewGuid(), name = "Get users", method = "GET", url = "http://127.0.0.1/users" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var saved = (await created.Json()).GetProperty("requests")[0];
        Assert.Equal(child, saved.Str("collectionId"));
        var requestId = saved.Str("id");

        // Posting an existing request's id to another collection moves it there, and moving it
        // again to the collection that already holds it gives 409.
        var moved = await c.PostAsync($"/api/collections/{root}/requests/{requestId}", null);
        Assert.Equal("Get users", (await moved.Json()).GetProperty("requests")[0].Str("name"));
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsync($"/api/collections/{root}/requests/{requestId}", null)).StatusCode);

        // In the full list Child comes first, and the second entry holds the one moved request.
        var all = await c.GetJson("/api/collections");
        Assert.Equal(child, all[0].Str("id"));
        Assert.Equal(root, all[0].Str("parentId"));
        Assert.Equal(1, all[1].GetProperty("requests").GetArrayLength());
        Assert.Equal("Root", (await c.GetJson($"/api/collections/{root}")).Str("name"));
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/collections/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Patch_keeps_null_settings_moves_and_refuses_cycles()
    {
        using var api = new ApiFactory();
        var c = api.CreateClient();
        var a = await Create(c, "A");
        var b = await Create(c, "B", a);
        var other = await Create(c, "Other");

        // Sets headers on A first, so the next patch, which leaves headersJson out, shows that a
        // field that is left out keeps its stored value rather than being cleared.
        await c.PatchAsJsonAsync($"/api/collections/{a}", new { name = "A", headersJson = "[{\"key\":\"X\"}]" });
        var renamed = await (await c.PatchAsJsonAsync($"/api/collections/{a}", new { name = "A2", inheritAuth = true })).Json();
        Assert.Equal("A2", renamed.Str("name"));
        Assert.Equal("[{\"key\":\"X\"}]", renamed.Str("headersJson"));
        Assert.True(renamed.GetProperty("inheritAuth").GetBoolean());

        // The helper sends only parentId, so one call covers each case: A as its own parent (400),
        // A under its own child B (400, a cycle), an unknown parent (404) and a valid move that
        // keeps the name.
        var patch = (object parentId) => c.PatchAsJsonAsync($"/api/collections/{a}", new { parentId });
        Assert.Equal(HttpStatusCode.BadRequest, (await patch(a)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await patch(b)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await patch(Guid.NewGuid())).StatusCode);
        var moved = await (await patch(other)).Json();
        Assert.Equal(other, moved.Str("parentId"));
        Assert.Equal("A2", moved.Str("name"));
        // Guid.Empty moves A back to the top level, and its parentId then reads as empty.
        Assert.Equal("", (await (await patch(Guid.Empty)).Json()).Str("parentId"));
    }

    [Fact]
    public async Task Delete_removes_the_subtree_and_its_requests()
    {
        using var api = new ApiFactory();
        var c = api.CreateClient();
        var root = await Create(c, "Root");
        // Builds Root, Child and Grand as a chain with a request in Grand, plus an unrelated Keep,
        // so deleting Root has to reach two levels down.
        var grand = await Create(c, "Grand", await Create(c, "Child", root));
        var keep = await Create(c, "Keep");
        var saved = await (await c.PostAsJsonAsync($"/api/collections/{grand}/requests", new { name = "r", method = "GET", url = "http://127.0.0.1/" })).Json();
        var requestId = saved.GetProperty("requests")[0].Str("id");

        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/collections/{root}")).StatusCode);

        Assert.Equal([keep], (await c.GetJson("/api/collections")).EnumerateArray().Select(e => e.Str("id")));
        // The request from Grand is gone as well, because moving it into Keep finds no such
        // request and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsync($"/api/collections/{keep}/requests/{requestId}", null)).StatusCode);
    }
}
