using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockRuleState;

/// <summary>
/// Returns the current state map for a mock rule.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, "RulePublicId", TeamProjectRole.Viewer)]
public record GetMockRuleStateQuery(
    long OrganizationId,
    Guid RulePublicId
) : IQuery<Dictionary<string, string>>;
