namespace Picofetch.Api.Endpoints;

/// <summary>Partial update payload for a request collection.</summary>
public record CollectionPatch(
    string? Name,
    string? HeadersJson,
    string? QueryParamsJson,
    string? AuthJson,
    string? VariablesJson,
    bool? InheritHeaders = null,
    bool? InheritQueryParams = null,
    bool? InheritAuth = null,
    bool? InheritVariables = null,
    Guid? ParentId = null
);
