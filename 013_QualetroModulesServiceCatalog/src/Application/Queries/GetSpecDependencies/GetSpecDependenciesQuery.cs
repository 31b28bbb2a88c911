/*
 * Query record listing one API specification's dependencies as SpecDependencyDto items, optionally
 * narrowed by a DependencyStatus.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecDependencies;

/// <summary>
/// The quoted name points at the SpecPublicId property for the project access check, so it must
/// change with that parameter.
/// </summary>
[RequirePermission(Permissions.CatalogRead)]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, "SpecPublicId")]
public record GetSpecDependenciesQuery(long OrganizationId, Guid SpecPublicId, DependencyStatus? Status = null) : IQuery<IReadOnlyList<SpecDependencyDto>>;
