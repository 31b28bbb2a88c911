/*
 * Turns one organization-level built-in rule on or off, identifying it by condition type, data
 * type and optional condition details instead of an id.
 */
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.ToggleOrgBuiltInRule;

/// <summary>
/// Only the governance permission is declared here, with no project access check.
/// </summary>
[RequirePermission("org:manage-governance")]
public record ToggleOrgBuiltInRuleCommand(
    long OrganizationId,
    MatchingConditionType ConditionType,
    MatchingDataType DataType,
    string? ConditionDetails,
    bool IsEnabled,
    long ModifierUserId) : ICommand;
