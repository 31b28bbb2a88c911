/*
 * Requests regenerating one mock rule's body, with PreviewOnly choosing whether the change is only
 * shown or applied.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.RegenerateMockRule;

[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, "RulePublicId", TeamProjectRole.Admin)]
public record RegenerateMockRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    bool PreviewOnly,
    long ModifierUserId
) : ICommand<RegenerateMockRuleResultDto>;

/// <summary>
/// Returns the body before and after regeneration for comparison, and Applied reports whether the
/// new body took effect.
/// </summary>
public record RegenerateMockRuleResultDto(
    string OldBody,
    string NewBody,
    bool Applied
);
