namespace Picofetch.Core.Models;

/// <summary>
/// A folder of saved requests. ParentId is a plain column: the endpoints walk the tree themselves.
/// </summary>
public class Collection
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string? HeadersJson { get; set; }
    public string? QueryParamsJson { get; set; }
    public string? AuthJson { get; set; }
    public string? VariablesJson { get; set; }
    public bool InheritHeaders { get; set; }
    public bool InheritQueryParams { get; set; }
    public bool InheritAuth { get; set; }
    public bool InheritVariables { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<SavedRequest> Requests { get; set; } = new();
}
