namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Baseline contract used during migration drafting. Sourced (in priority order) from an env pin,
/// the latest frozen version of the linked spec, or a default empty contract.
/// </summary>
public record LinkedEndpointBaselineDto(
    bool HasBaseline,
    EndpointContractDto Contract,
    string? VersionNumber,
    bool IsFrozen = true,
    bool FromEnvironmentPin = false,
    DateTime? BaselineAsOf = null
);
