using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// Edge between two nodes in the service graph. Source and target are decoupled
/// from internal Guids — they're service public ids, which is what the BFF and
/// frontend see. Carries a list of spec dependency endpoints so the modal can
/// show the full call chain (specA.endpointX → specC.endpointY) when the user
/// clicks an edge.
/// </summary>
public record GraphEdgeDto(
    Guid Id,
    Guid SourcePublicId,
    Guid TargetPublicId,
    DependencyCriticality Criticality,
    Qualetro.Modules.ServiceCatalog.Domain.Enums.DependencyType DependencyType,
    DependencySource Source,
    string? Purpose,
    IReadOnlyList<SpecDependencyEndpointDto> Endpoints);
