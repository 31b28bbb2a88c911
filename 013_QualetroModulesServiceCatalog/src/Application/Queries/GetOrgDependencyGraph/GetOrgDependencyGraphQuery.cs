/*
 * Query for the organization dependency graph, with optional filters by team, criticality list,
 * external hiding, and a root project or spec.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetOrgDependencyGraph;

[RequirePermission(Permissions.CatalogRead)]
public record GetOrgDependencyGraphQuery(
    long OrganizationId,
    Guid? TeamPublicId,
    IReadOnlyList<DependencyCriticality>? Criticality,
    bool HideExternal,
    Guid? RootProjectPublicId,
    Guid? RootSpecPublicId = null
) : IQuery<DependencyGraphDto>
{
    /// <summary>
    /// Public constant cap of 500 nodes, exposed on the query type.
    /// </summary>
    public const int NodeLimit = 500;
}
