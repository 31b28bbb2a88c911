using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.RejectSpecDependency;

/// <summary>
/// Marks a pending spec→spec dependency as Rejected.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccessVia(
    ProjectScopedResource.ApiSpecification,
    "SpecPublicId",
    TeamProjectRole.Editor)]
public record RejectSpecDependencyCommand(
    long OrganizationId,
    Guid SpecPublicId,
    Guid DependencyPublicId,
    long ModifierUserId
) : ICommand<SpecDependencyDto>;
