/*
 * Wires the API: AppDbContext on SQLite (the Default connection string, else app.db), HTTP
 * clients, the proxy and OAuth2 services, the schema, then every endpoint group.
 */
using Microsoft.EntityFrameworkCore;
using Picofetch.Api.Data;
using Picofetch.Api.Endpoints;
using Picofetch.Api.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Default") ?? "Data Source=app.db"));
builder.Services.AddHttpClient();
builder.Services.AddHttpClient("spotify-proxy");
builder.Services.AddScoped<ProxyService>();
builder.Services.AddSingleton<OAuth2Service>();

var app = builder.Build();

// EnsureCreated builds the tables only when the database is new and does not migrate an existing
// one.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();

app.MapCollectionEndpoints();
app.MapEnvironmentEndpoints();
app.MapHistoryEndpoints();
app.MapProxyEndpoints();
app.MapOAuth2Endpoints();
app.MapPlayerTokenNowPlayingEndpoints();
app.MapTokenExchangeEndpoints();

app.Run();
