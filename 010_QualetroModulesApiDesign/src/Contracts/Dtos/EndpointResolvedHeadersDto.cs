namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Dto representing the resolved headers of an endpoint.
/// </summary>
/// <param name="HeadersByStatusCode">Dictionary of resolved headers keyed by status code.</param>
public record EndpointResolvedHeadersDto(
    Dictionary<int, List<ResolvedHeaderDto>> HeadersByStatusCode
);
