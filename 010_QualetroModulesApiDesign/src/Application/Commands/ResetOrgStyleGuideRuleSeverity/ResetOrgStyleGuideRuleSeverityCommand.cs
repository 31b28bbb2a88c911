/*
 * Carries a request to reset the severity of one organization style guide rule.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ResetOrgStyleGuideRuleSeverity;

/// <summary>
/// Gated by permission alone, with no project scope.
/// </summary>
[RequirePermission("org:manage-governance")]
public record ResetOrgStyleGuideRuleSeverityCommand(
    long OrganizationId,
    string RuleId,
    long ModifierUserId) : ICommand;
