/*
 * Turns one organization smart mock rule, found by its public id, on or off.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.ToggleOrgSmartMockRule;

/// <summary>
/// Guarded by the governance permission rather than project access.
/// </summary>
[RequirePermission("org:manage-governance")]
public record ToggleOrgSmartMockRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    bool IsEnabled,
    long ModifierUserId) : ICommand;
