/*
 * Carries a severity change for one style guide rule within a project, found by its string rule
 * id. Its result is the rule's DTO.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectStyleGuideRuleSeverity;

/// <summary>
/// NamingConvention defaults to null, so callers may leave it out.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateProjectStyleGuideRuleSeverityCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string RuleId,
    string Severity,
    long ModifierUserId,
    string? NamingConvention = null) : ICommand<ProjectStyleGuideRuleDto>, IProjectScoped;
