namespace Picofetch.Api.Endpoints;

/// <param name="Name">Display name for the new collection (or folder).</param>
/// <param name="ParentId">Parent collection ID. Omit to create a root-level collection.</param>
public record CollectionCreateDto(string Name, Guid? ParentId = null);
