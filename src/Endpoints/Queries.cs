using System.Net.Http.Json;
using System.Text.Json;

namespace Picofetch.Api.Endpoints;

public record CapturedResponse<T>(bool Success, T? Value);

public static class Queries
{
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// Reads the body as JSON of T with snake_case names. A body that is not JSON of that shape
    /// gives Success false and no Value.
    /// </summary>
    public static async Task<CapturedResponse<T>> CaptureHttpResponse<T>(HttpResponseMessage response)
    {
        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(_jsonOpts);
            return new CapturedResponse<T>(value is not null, value);
        }
        catch (JsonException)
        {
            return new CapturedResponse<T>(false, default);
        }
    }
}
