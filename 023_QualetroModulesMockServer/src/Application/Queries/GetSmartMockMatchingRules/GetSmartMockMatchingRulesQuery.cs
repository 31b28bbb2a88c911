/*
 * Query record requesting a paged list of smart mock matching rules for one mock server as a
 * SmartMockMatchingRuleListDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetSmartMockMatchingRules;

/// <summary>
/// IsBuiltIn, Category, Skip and Take have no defaults, so every caller passes each one, using null
/// for the two nullable filters.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Viewer)]
public record GetSmartMockMatchingRulesQuery(
    long OrganizationId,
    Guid MockServerPublicId,
    bool? IsBuiltIn,
    MatchingRuleCategory? Category,
    int Skip,
    int Take
) : IQuery<SmartMockMatchingRuleListDto>;
