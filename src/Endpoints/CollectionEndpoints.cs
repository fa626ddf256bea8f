/*
 * Serves the /api/collections HTTP endpoints for listing, reading, creating, patching and deleting
 * a tree of collections, and for placing saved requests into a collection. Every handler uses the
 * AppDbContext it is given and ends with at most one SaveChangesAsync. Collections link to a
 * parent through ParentId. Create checks that the parent exists, and patch also walks the ancestor
 * chain so that a move cannot form a cycle. Delete first marks the whole subtree through a
 * recursive helper and then saves once.
 */
using Microsoft.EntityFrameworkCore;
using Picofetch.Api.Data;
using Picofetch.Core.Models;

namespace Picofetch.Api.Endpoints;

public static class CollectionEndpoints
{
    public static void MapCollectionEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/collections").WithTags("Collections");

        group.MapGet("/", async (AppDbContext db) =>
            Results.Ok(await db.Collections.Include(c => c.Requests).OrderBy(c => c.Name).ToListAsync()));

        group.MapGet("/{id:guid}", async (Guid id, AppDbContext db) =>
            await db.Collections.Include(c => c.Requests).FirstOrDefaultAsync(c => c.Id == id)
                is { } col ? Results.Ok(col) : Results.NotFound());

        group.MapPost("/", async (CollectionCreateDto dto, AppDbContext db) =>
        {
            // A ParentId naming a missing collection gives 404 rather than a row pointing at
            // nothing; a null ParentId skips the lookup and makes a root collection.
            if (dto.ParentId.HasValue && await db.Collections.FindAsync(dto.ParentId.Value) is null)
                return Results.NotFound();

            var col = new Collection
            {
                Id = Guid.NewGuid(),
                ParentId = dto.ParentId,
                Name = dto.Name,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            db.Collections.Add(col);
            await db.SaveChangesAsync();
            return Results.Created($"/api/collections/{col.Id}", col);
        });

        group.MapPatch("/{id:guid}", async (Guid id, CollectionPatch patch, AppDbContext db) =>
        {
            if (await db.Collections.FindAsync(id) is not { } col)
                return Results.NotFound();

            // ParentId has three meanings here: null leaves the parent unchanged, Guid.Empty moves
            // the collection to the root, and any other value becomes the new parent once the
            // checks below pass.
            if (patch.ParentId is { } newParent && newParent != Guid.Empty)
            {
                if (newParent == id)
                    return Results.BadRequest("A collection cannot be its own parent.");

                if (await db.Collections.FindAsync(newParent) is not { } parent)
                    return Results.NotFound();

                // Walk ancestor chain to detect cycles.
                var ancestorId = parent.ParentId;
                // Example: if A is the parent of B, moving A under B starts at B's parent, which
                // is A itself, so the move is refused. The walk stops at a root or at a missing
                // row, where ?. yields null, and costs one lookup per ancestor level.
                while (ancestorId.HasValue)
                {
                    if (ancestorId.Value == id)
                        return Results.BadRequest("Circular collection hierarchy detected.");
                    ancestorId = (await db.Collections.FindAsync(ancestorId.Value))?.ParentId;
                }

                col.ParentId = newParent;
            }
            else if (patch.ParentId is not null && patch.ParentId == Guid.Empty)
            {
                col.ParentId = null; // sentinel to move to root
            }

            // A null field in the patch keeps the stored value, so a client can send only the
            // fields it changes.
            col.Name               = patch.Name               ?? col.Name;
            col.HeadersJson        = patch.HeadersJson        ?? col.HeadersJson;
            col.QueryParamsJson    = patch.QueryParamsJson    ?? col.QueryParamsJson;
            col.AuthJson           = patch.AuthJson           ?? col.AuthJson;
            col.VariablesJson      = patch.VariablesJson      ?? col.VariablesJson;
            col.InheritHeaders     = patch.InheritHeaders     ?? col.InheritHeaders;
            col.InheritQueryParams = patch.InheritQueryParams ?? col.InheritQueryParams;
            col.InheritAuth        = patch.InheritAuth        ?? col.InheritAuth;
            col.InheritVariables   = patch.InheritVariables   ?? col.InheritVariables;
            // UpdatedAt is refreshed on every successful patch, even when the body changed
            // nothing.
            col.UpdatedAt          = DateTime.UtcNow;

            await db.SaveChangesAsync();
            return Results.Ok(col);
        });

        group.MapDelete("/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            if (await db.Collections.FindAsync(id) is not { } col)
                return Results.NotFound();
            // The helper only marks rows for removal. Nothing leaves the database until the
            // SaveChangesAsync after it, so the whole subtree is written in one save.
            await DeleteCollectionRecursiveAsync(db, id);
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        // Move an existing request into a collection.
        group.MapPost("/{id:guid}/requests/{requestId:guid}", async (
            Guid id, Guid requestId, AppDbContext db) =>
        {
            if (await db.Collections.FindAsync(id) is not { } col)
                return Results.NotFound();
            if (await db.Requests.FindAsync(requestId) is not { } req)
                return Results.NotFound();
            // Moving a request into the collection it already belongs to gives 409 and changes
            // nothing.
            if (req.CollectionId == id)
                return Results.Conflict();
            req.CollectionId = id;
            req.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // The collection is reloaded with its Requests so the response shows its request list
            // after the move.
            var updated = await db.Collections.Include(c => c.Requests).FirstOrDefaultAsync(c => c.Id == id);
            return Results.Ok(updated);
        });

        // Create a new request directly inside a collection.
        group.MapPost("/{id:guid}/requests", async (Guid id, SavedRequest req, AppDbContext db) =>
        {
            if (await db.Collections.FindAsync(id) is not { } _)
                return Results.NotFound();
            // Id, CollectionId and both timestamps sent in the body are overwritten, so the client
            // cannot choose them.
            req.Id = Guid.NewGuid();
            req.CollectionId = id;
            req.CreatedAt = DateTime.UtcNow;
            req.UpdatedAt = DateTime.UtcNow;
            db.Requests.Add(req);
            await db.SaveChangesAsync();
            var updated = await db.Collections.Include(c => c.Requests).FirstOrDefaultAsync(c => c.Id == id);
            return Results.Created($"/api/collections/{id}/requests/{req.Id}", updated);
        });

        // Plain list of collections (no requests)
        group.MapGet("/simple", async (AppDbContext db) =>
            Results.Ok(await db.Collections.OrderBy(c => c.Name).ToListAsync()));
    }

    /// <summary>
    /// Recurses into each child before handling the collection itself, so descendants at every
    /// depth are marked for removal, not only direct children. Each level costs its own query.
    /// </summary>
    private static async Task DeleteCollectionRecursiveAsync(AppDbContext db, Guid id)
    {
        var children = await db.Collections.Where(c => c.ParentId == id).ToListAsync();
        foreach (var child in children)
            await DeleteCollectionRecursiveAsync(db, child.Id);

        // The collection is loaded together with its Requests so they are tracked alongside it
        // when it is removed; an id with no row is skipped without error.
        if (await db.Collections.Include(c => c.Requests).FirstOrDefaultAsync(c => c.Id == id) is { } col)
            db.Collections.Remove(col);
    }
}
