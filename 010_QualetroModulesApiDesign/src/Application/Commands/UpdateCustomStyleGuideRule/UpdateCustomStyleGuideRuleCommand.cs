/*
 * Command record for editing an organization's custom style guide rule by PublicId, typed to
 * return a CustomStyleGuideRuleDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateCustomStyleGuideRule;

/// <summary>
/// Unlike the spec commands, it has only a permission attribute and no project-access requirement;
/// IsEnabled is its one nullable field.
/// </summary>
[RequirePermission("specs:write")]
public record UpdateCustomStyleGuideRuleCommand(
    long OrganizationId,
    Guid PublicId,
    string Name,
    string Description,
    string Category,
    string Severity,
    string Target,
    string ConditionType,
    string ConditionField,
    string ConditionValue,
    bool? IsEnabled,
    long ModifierUserId) : ICommand<CustomStyleGuideRuleDto>;
