/*
 * Exposes CRUD routes for environments under /api/environments, plus two routes that set which
 * environment is active, all using the AppDbContext injected per request. Creation assigns the id
 * and creation time on the server. Updates copy only the name and variables. Activation clears the
 * flag on every other row with a bulk update before setting it on the chosen one.
 */
using Microsoft.EntityFrameworkCore;
using Picofetch.Api.Data;
using Picofetch.Core.Models;
using Environment = Picofetch.Core.Models.Environment;

namespace Picofetch.Api.Endpoints;

public static class EnvironmentEndpoints
{
    public static void MapEnvironmentEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        var group = app.MapGroup("/api/environments").WithTags("Environments");

        group.MapGet("/", async (AppDbContext db) => 
            Results.Ok(await db.Environments.OrderBy(e => e.Name).ToListAsync()));

        group.MapPost("/", async (Environment env, AppDbContext db) =>
        {
            // Id and CreatedAt sent by the client are overwritten here, so a posted id is ignored
            // and every created row gets a fresh key.
            env.Id = Guid.NewGuid();
            env.CreatedAt = DateTime.UtcNow;
            db.Environments.Add(env);
            await db.SaveChangesAsync();
            return Results.Created($"/api/environments/{env.Id}", env);
        });

        group.MapPut("/{id:guid}", async (Guid id, Environment updated, AppDbContext db) =>
        {
            var env = await db.Environments.FindAsync(id);
            if (env == null) return Results.NotFound(null);
            // Only these two fields are copied and IsActive of the stored row is kept, so this
            // route never changes which environment is active.
            env.Name = updated.Name;
            env.VariablesJson = updated.VariablesJson;
            await db.SaveChangesAsync();
            return Results.Ok(env);
        });

        group.MapPost("/{id:guid}/activate", async (Guid id, AppDbContext db) =>
        {
            var env = await db.Environments.FindAsync(id);
            if (env == null) return Results.NotFound(null);
            
            // Mutually exclusive activation
            // The chosen one is left out, so re-activating it is not lost to change tracking.
            await db.Environments.Where(e => e.Id != id).ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, false));
            env.IsActive = true;
            await db.SaveChangesAsync();
            return Results.Ok(env);
        });

        group.MapPost("/deactivate", async (AppDbContext db) =>
        {
            // ExecuteUpdateAsync writes straight to the database, so no SaveChangesAsync is
            // needed; with no environments it simply updates zero rows.
            await db.Environments.ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, false));
            return Results.Ok();
        });

        group.MapDelete("/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var env = await db.Environments.FindAsync(id);
            if (env == null) return Results.NotFound(null);
            db.Environments.Remove(env);
            await db.SaveChangesAsync();
            return Results.NoContent();
        });
    }
}
