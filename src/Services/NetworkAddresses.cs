namespace Picofetch.Api.Services;

/// <summary>
/// Information about a network endpoint.
/// </summary>
public record NetworkEndpointInfo(string Address, string Family, int Port);

/// <summary>
/// Network addresses for a socket connection.
/// </summary>
public record NetworkAddresses(NetworkEndpointInfo Local, NetworkEndpointInfo Remote);
