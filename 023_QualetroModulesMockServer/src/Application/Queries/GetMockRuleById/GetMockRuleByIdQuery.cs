/*
 * Query record that fetches one mock rule's detail DTO by organization id and the rule's public
 * Guid.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockRuleById;

/// <summary>
/// Viewer access is tied to the rule through the MockRulePublicId property named in the string.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, "MockRulePublicId", TeamProjectRole.Viewer)]
public record GetMockRuleByIdQuery(long OrganizationId, Guid MockRulePublicId) : IQuery<MockRuleDetailDto>;
