namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Represents an endpoint affected when policies are added or updated.
/// </summary>
/// <param name="EndpointId">Unique identifier of the affected endpoint.</param>
/// <param name="Method">HTTP method (GET, POST, etc.).</param>
/// <param name="Path">API path of the endpoint.</param>
/// <param name="MatchingStatusCodes">Status codes from the endpoint's API that match the policy scope.</param>
/// <param name="OverrideCount">Number of badge overrides affecting this endpoint for the given status codes.</param>
/// <param name="ExclusionCount">Number of exclusions affecting this endpoint for the given status codes.</param>
public record AffectedEndpointDto(
    Guid EndpointId,
    string Method,
    string Path,
    List<int> MatchingStatusCodes,
    int OverrideCount,
    int ExclusionCount);
