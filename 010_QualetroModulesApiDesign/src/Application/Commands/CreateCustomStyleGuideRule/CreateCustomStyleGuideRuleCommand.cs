/*
 * Bundles the inputs for an organization's custom style guide rule into a command whose result is
 * a CustomStyleGuideRuleDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateCustomStyleGuideRule;

/// <summary>
/// Requires specs:write; the rule's fields are unvalidated plain strings here.
/// </summary>
[RequirePermission("specs:write")]
public record CreateCustomStyleGuideRuleCommand(
  long OrganizationId,
  string Name,
  string Description,
  string Category,
  string Severity,
  string Target,
  string ConditionType,
  string ConditionField,
  string ConditionValue,
  long CreatorUserId) : ICommand<CustomStyleGuideRuleDto>;
