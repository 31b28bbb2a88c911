using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.TriggerDependencyDiscovery;

/// <summary>
/// Needs catalog write permission and Editor role on the project given directly by
/// ProjectPublicId, which the IProjectScoped interface exposes.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public sealed record TriggerDependencyDiscoveryCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    DiscoveryRunType RunType,
    long? RunByUserId) : ICommand<DependencyDiscoveryRunDto>, IProjectScoped;
