namespace Picofetch.Core.Models;

/// <summary>
/// A request saved in a collection. CollectionId is required, so removing a collection removes
/// its requests.
/// </summary>
public class SavedRequest
{
    public Guid Id { get; set; }
    public Guid CollectionId { get; set; }
    public string Name { get; set; } = "";
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = "";
    public string? HeadersJson { get; set; }
    public string? QueryParamsJson { get; set; }
    public string? Body { get; set; }
    public string? BodyType { get; set; }
    public string? AuthJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
