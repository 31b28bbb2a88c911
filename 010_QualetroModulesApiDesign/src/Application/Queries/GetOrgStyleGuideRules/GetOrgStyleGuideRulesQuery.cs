/*
 * Query for an organization's style guide rules, answered as a read-only list of
 * OrgStyleGuideRuleDto and marked with the governance-management permission.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideRules;

[RequirePermission(Permissions.OrgManageGovernance)]
public record GetOrgStyleGuideRulesQuery(long OrganizationId) : IQuery<IReadOnlyList<OrgStyleGuideRuleDto>>;
