/*
 * Query for an organization's external services, carrying both its numeric and public id, with no
 * project access attribute or IProjectScoped.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetExternalServices;

[RequirePermission(Permissions.CatalogRead)]
public record GetExternalServicesQuery(
    long OrganizationId,
    Guid OrganizationPublicId
) : IQuery<IReadOnlyList<ExternalServiceDto>>;
