namespace Picofetch.Core.Dtos;

/// <summary>What OAuth2Service.FetchTokenAsync posts to the token URL.</summary>
public record OAuth2TokenRequest(
    string TokenUrl,
    string GrantType,
    string ClientId,
    string ClientSecret,
    string Scope,
    string? Username = null,
    string? UserPassword = null);
