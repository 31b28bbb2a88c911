/*
 * Request for one API specification's service detail within an organization; its attributes
 * declare the permission and project-access checks callers must pass.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecServiceDetail;

[RequirePermission("catalog:read")]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, nameof(SpecPublicId))]
public record GetSpecServiceDetailQuery(
    long OrganizationId,
    Guid SpecPublicId)
    : IQuery<ServiceDetailDto>;
