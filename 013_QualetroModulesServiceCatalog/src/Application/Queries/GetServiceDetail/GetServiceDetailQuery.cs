/*
 * Query record requesting a ServiceDetailDto for one project, using the same keys and attributes
 * as the health score query.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetServiceDetail;

[RequirePermission(Permissions.CatalogRead)]
[RequireProjectAccess]
public record GetServiceDetailQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<ServiceDetailDto>, IProjectScoped;
