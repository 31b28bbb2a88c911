using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgStyleGuideRuleSeverity;

/// <summary>
/// Command to update the severity of an org style guide rule.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgStyleGuideRuleSeverityCommand(
    long OrganizationId,
    string RuleId,
    string Severity,
    long ModifierUserId,
    string? NamingConvention = null) : ICommand<OrgStyleGuideRuleDto>;
