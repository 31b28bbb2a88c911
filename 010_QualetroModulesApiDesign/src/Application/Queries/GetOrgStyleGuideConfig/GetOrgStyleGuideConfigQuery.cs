/*
 * Query for an organization's style guide configuration as one OrgStyleGuideConfigDto, carrying
 * the same governance-management permission as the other style guide queries.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideConfig;

[RequirePermission(Permissions.OrgManageGovernance)]
public record GetOrgStyleGuideConfigQuery(long OrganizationId) : IQuery<OrgStyleGuideConfigDto>;
