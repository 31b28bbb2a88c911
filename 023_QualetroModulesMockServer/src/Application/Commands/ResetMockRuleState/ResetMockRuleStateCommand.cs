/*
 * Asks to reset the state of one mock rule and returns a bool result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.ResetMockRuleState;

/// <summary>
/// Project access is resolved through the rule's public id and needs Editor.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, nameof(RulePublicId), TeamProjectRole.Editor)]
public record ResetMockRuleStateCommand(
    long OrganizationId,
    Guid RulePublicId) : ICommand<bool>;
