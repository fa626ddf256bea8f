using System.Net.Http.Json;
using System.Text.Json;

namespace Picofetch.Api.Endpoints;

public record CapturedResponse<T>(bool Success, T? Context);

public static class Queries
{
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// Reads the body as JSON of T with snake_case names. A body that is not JSON of that shape
    /// gives Success false and no Context.
    /// </summary>
    public static async Task<CapturedResponse<T>> CaptureHttpResponse<T>(HttpResponseMessage response)
    {
        try
        {
            var context = await response.Content.ReadFromJsonAsync<T>(_jsonOpts);
            return new CapturedResponse<T>(context is not null, context);
        }
        catch (JsonException)
        {
            return new CapturedResponse<T>(false, default);
        }
    }
}
