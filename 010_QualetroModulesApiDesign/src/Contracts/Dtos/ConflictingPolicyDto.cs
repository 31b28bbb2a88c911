namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Represents an existing policy that conflicts with a new policy.
/// </summary>
/// <param name="PolicyId">Unique identifier of the conflicting policy.</param>
/// <param name="PolicyName">Name of the conflicting policy.</param>
/// <param name="Priority">Priority of the conflicting policy (lower wins).</param>
/// <param name="OverlappingScopes">Descriptions of which globs overlap.</param>
public record ConflictingPolicyDto(
    Guid PolicyId,
    string PolicyName,
    int Priority,
    List<string> OverlappingScopes);
