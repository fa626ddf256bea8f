/*
 * Maps two POST routes under /api/proxy that hand a SendRequestDto to ProxyService: /send wraps
 * the service's result in an OK response, while /download returns whatever DownloadStreamAsync
 * produces directly.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Picofetch.Api.Services;

namespace Picofetch.Api.Endpoints;

public static class ProxyEndpoints
{
    public static void MapProxyEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/proxy")
            .WithTags("Proxy");

        // The CancellationToken is bound to the request being aborted and is passed on to the
        // service.
        group.MapPost("/send", async (SendRequestDto dto, ProxyService proxy, CancellationToken ct) =>
        {
            var result = await proxy.SendAsync(dto, ct);
            return Results.Ok(result);
        })
        .WithName("SendRequest")
        .WithSummary("Proxy an HTTP request to any target URL");

        group.MapPost("/download", async (SendRequestDto dto, ProxyService proxy, CancellationToken ct) =>
            await proxy.DownloadStreamAsync(dto, ct))
        .WithName("DownloadResponse")
        .WithSummary("Proxy an HTTP request and stream the raw response body as a file download");
    }
}
