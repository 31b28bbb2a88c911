/*
 * Paged request for an organization's smart mock matching rules, typed to yield an
 * OrgSmartMockMatchingRuleListDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetOrgSmartMockRules;

/// <summary>
/// Unlike the built-in rules query, Category has no default here, so callers pass null explicitly;
/// Skip and Take carry the paging window.
/// </summary>
[RequirePermission("org:manage-governance")]
public record GetOrgSmartMockRulesQuery(
    long OrganizationId,
    MatchingRuleCategory? Category,
    int Skip,
    int Take) : IQuery<OrgSmartMockMatchingRuleListDto>;
