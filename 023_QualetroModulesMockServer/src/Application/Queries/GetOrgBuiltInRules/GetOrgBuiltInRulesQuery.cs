/*
 * Request listing an organization's built-in matching rules under the governance permission, typed
 * to yield an OrgBuiltInRuleListDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetOrgBuiltInRules;

/// <summary>
/// Category is optional and defaults to null when the caller leaves it out.
/// </summary>
[RequirePermission("org:manage-governance")]
public record GetOrgBuiltInRulesQuery(
    long OrganizationId,
    MatchingRuleCategory? Category = null) : IQuery<OrgBuiltInRuleListDto>;
