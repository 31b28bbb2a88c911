using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.DeleteSpecDependency;

/// <summary>
/// Hard-deletes a spec→spec edge.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccessVia(
    ProjectScopedResource.ApiSpecification,
    "SpecPublicId",
    TeamProjectRole.Editor)]
public record DeleteSpecDependencyCommand(
    long OrganizationId,
    Guid SpecPublicId,
    Guid DependencyPublicId,
    long DeleterUserId
) : ICommand<MediatR.Unit>;
