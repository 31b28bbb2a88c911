using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.CreateSpecDependency;

/// <summary>
/// Creates a declared dependency from a Spec to an internal Spec
/// (<see cref="TargetSpecPublicId"/>) or an ExternalService
/// (<see cref="ExternalServicePublicId"/>).
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, "SpecPublicId", TeamProjectRole.Editor)]
public record CreateSpecDependencyCommand(
    long OrganizationId,
    Guid SpecPublicId,                   // source (owning) Spec
    Guid? TargetSpecPublicId,            // optional internal target
    Guid? ExternalServicePublicId,       // optional external target
    string? Purpose,
    DependencyCriticality Criticality,
    DependencyType DependencyType,
    IReadOnlyList<SpecDependencyEndpointInput> Endpoints,
    long CreatorUserId
) : ICommand<SpecDependencyDto>;

/// <summary>
/// Describes one endpoint of the dependency on the target; every member is nullable, so an entry
/// may give an endpoint id, a method and path, or any mix. This record only carries the values and
/// enforces no combination.
/// </summary>
public record SpecDependencyEndpointInput(
    Guid? EndpointPublicId,              // optional
    string? Method,
    string? Path
);
