/*
 * Query for a project's dependency discovery runs, answered with a read-only list of run DTOs.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetDependencyDiscoveryRuns;

/// <summary>
/// Take defaults to 20 when the caller leaves it out.
/// </summary>
[RequirePermission(Permissions.CatalogRead)]
[RequireProjectAccess]
public sealed record GetDependencyDiscoveryRunsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    int Take = 20) : IQuery<IReadOnlyList<DependencyDiscoveryRunDto>>,
    IProjectScoped;
