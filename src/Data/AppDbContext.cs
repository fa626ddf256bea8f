/*
 * Exposes the app's four tables through one EF Core context, and each DbSet property calls
 * Set<T>() on every read instead of holding a field.
 */
using Microsoft.EntityFrameworkCore;
using Picofetch.Core.Models;
using Environment = Picofetch.Core.Models.Environment;

namespace Picofetch.Api.Data;

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<Collection> Collections => Set<Collection>();
    public DbSet<SavedRequest> Requests => Set<SavedRequest>();
    public DbSet<Environment> Environments => Set<Environment>();
    public DbSet<HistoryEntry> History => Set<HistoryEntry>();
}
