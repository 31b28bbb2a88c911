using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.BulkUpdateOrgStyleGuideRuleSeverities;

/// <summary>
/// Command to bulk update the severity for multiple organization style guide rules.
/// </summary>
[RequirePermission(new[] { "org:manage-governance" })]
public record BulkUpdateOrgStyleGuideRuleSeveritiesCommand(
    long OrganizationId,
    IReadOnlyList<RuleSeverityUpdate> Rules,
    long ModifierUserId)
    : ICommand<IReadOnlyList<OrgStyleGuideRuleDto>>, IRequest<IReadOnlyList<OrgStyleGuideRuleDto>>;
