namespace Picofetch.Core.Models;

/// <summary>A named set of variables; at most one is active.</summary>
public class Environment
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? VariablesJson { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
