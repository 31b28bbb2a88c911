using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ResetProjectStyleGuideRuleSeverity;

// ApiDesign.project-style-guide → Edit.
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ResetProjectStyleGuideRuleSeverityCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string RuleId,
    long ModifierUserId) : ICommand, IProjectScoped;
