/*
 * Paged query for the rules of one mock server; callers that omit Skip and Take ask for entries 0
 * through 99.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockRules;

/// <summary>
/// Access is scoped to the mock server through MockServerPublicId, not to each rule.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Viewer)]
public record GetMockRulesQuery(long OrganizationId, Guid MockServerPublicId, int Skip = 0, int Take = 100) : IQuery<MockRuleListDto>;
