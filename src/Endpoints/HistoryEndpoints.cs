/*
 * Serves stored request/response history under /api/history: a list of the newest entries with an
 * optional request-id filter and a body-stripping mode, one entry by id, and a bulk clear. Stored
 * RequestJson and ResponseJson strings are parsed back into JSON, so clients receive nested
 * objects rather than escaped strings.
 */
using Microsoft.EntityFrameworkCore;
using Picofetch.Api.Data;

namespace Picofetch.Api.Endpoints;

public static class HistoryEndpoints
{
    public static void MapHistoryEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        var group = app.MapGroup("/api/history").WithTags("History");

        group.MapGet("/", async (AppDbContext db, int limit = 50, string? requestId = null, bool bodyless = false) =>
        {
            var query = db.History.AsQueryable();
            if (!string.IsNullOrEmpty(requestId))
            {
                query = query.Where(h => h.RequestId == requestId);
            }
            // The filter is applied before ordering and Take, so limit counts only matching
            // entries, newest Timestamp first; for example, limit=50 with a requestId returns up
            // to 50 entries for that request.
            var items = await query.OrderByDescending(h => h.Timestamp).Take(limit).ToListAsync();
            
            var result = bodyless
                ? items.Select(e => {
                    // A stored "null" deserializes to null and becomes an empty dictionary, so the
                    // Remove calls below never run on null.
                    var reqObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(e.RequestJson) ?? new();
                    var resObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(e.ResponseJson) ?? new();
                    
                    // Dictionary keys are case-sensitive here, so both spellings are removed to
                    // cover either casing the stored JSON used.
                    reqObj.Remove("Body");
                    reqObj.Remove("body");
                    
                    resObj.Remove("Body");
                    resObj.Remove("body");

                    // Both branches are cast to object so that the conditional expression has one
                    // element type.
                    return (object)new
                    {
                        id = e.Id,
                        requestJson = reqObj,
                        responseJson = resObj,
                        timestamp = e.Timestamp
                    };
                })
                : items.Select(e => (object)new
                {
                    id = e.Id,
                    requestJson = System.Text.Json.JsonSerializer.Deserialize<object>(e.RequestJson),
                    responseJson = System.Text.Json.JsonSerializer.Deserialize<object>(e.ResponseJson),
                    timestamp = e.Timestamp
                });
            
            return Results.Ok(result);
        });

        group.MapGet("/{id:guid}", async (AppDbContext db, Guid id) =>
        {
            var entry = await db.History.FirstOrDefaultAsync(h => h.Id == id);
            if (entry == null) return Results.NotFound();
            return Results.Ok(new { id = entry.Id, requestJson = System.Text.Json.JsonSerializer.Deserialize<object>(entry.RequestJson), responseJson = System.Text.Json.JsonSerializer.Deserialize<object>(entry.ResponseJson), timestamp = entry.Timestamp });
        });

        group.MapDelete("/", async (AppDbContext db) =>
        {
            // Deletes every history row in one database statement without loading the rows.
            await db.History.ExecuteDeleteAsync();
            return Results.NoContent();
        });
    }
}
