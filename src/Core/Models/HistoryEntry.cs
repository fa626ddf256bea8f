namespace Picofetch.Core.Models;

/// <summary>
/// One sent request and its response, as JSON. The Id is a version 7 Guid, so Id order follows
/// time, which the 500-entry retention relies on.
/// </summary>
public class HistoryEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string RequestJson { get; set; } = "";
    public string ResponseJson { get; set; } = "";
    public long Timestamp { get; set; }
    public string? RequestId { get; set; }
}
