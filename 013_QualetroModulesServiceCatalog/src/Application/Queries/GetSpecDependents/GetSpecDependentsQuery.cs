/*
 * Query record listing the dependents of one API specification as SpecDependencyDto items; unlike
 * the dependencies query it has no status filter.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecDependents;

[RequirePermission(Permissions.CatalogRead)]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, "SpecPublicId")]
public record GetSpecDependentsQuery(long OrganizationId, Guid SpecPublicId) : IQuery<IReadOnlyList<SpecDependencyDto>>;
