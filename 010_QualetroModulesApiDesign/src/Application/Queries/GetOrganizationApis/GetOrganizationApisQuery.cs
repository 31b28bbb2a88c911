using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrganizationApis;

/// <summary>
/// Query to get all APIs (specs/projects) for an organization.
/// Used for organization API discovery (public API).
/// </summary>
[RequireOrgMembership]
public record GetOrganizationApisQuery(
    long OrganizationId,
    PublishTarget? PublishTarget = null,
    int Skip = 0,
    int Take = 50
) : IQuery<OrganizationApiListDto>;
