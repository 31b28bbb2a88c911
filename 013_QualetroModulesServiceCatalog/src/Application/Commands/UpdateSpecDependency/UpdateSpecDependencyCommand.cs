using Qualetro.Modules.ServiceCatalog.Application.Commands.CreateSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.UpdateSpecDependency;

/// <summary>
/// Needs catalog write permission and Editor role on the project that owns the spec, which is
/// located by resolving the SpecPublicId value through the API specification resource.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, "SpecPublicId", TeamProjectRole.Editor)]
public record UpdateSpecDependencyCommand(
    long OrganizationId,
    Guid SpecPublicId,
    Guid DependencyPublicId,
    string? Purpose,
    DependencyCriticality Criticality,
    DependencyType DependencyType,
    IReadOnlyList<SpecDependencyEndpointInput> Endpoints,
    long ModifierUserId) : ICommand<SpecDependencyDto>;
