/*
 * Read-only query for a drift check on one mock rule, identified by organization and public Guid,
 * that returns a MockRuleDriftResultDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.CheckMockRuleDrift;

/// <summary>
/// The Viewer role is enough here, and "MockRulePublicId" must match the property name exactly.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, "MockRulePublicId", TeamProjectRole.Viewer)]
public record CheckMockRuleDriftQuery(
    long OrganizationId,
    Guid MockRulePublicId
) : IQuery<MockRuleDriftResultDto>;
