/*
 * Immutable command record that carries every editable field of a smart mock matching rule, along
 * with the organization and the modifying user, and returns a SmartMockMatchingRuleDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.UpdateSmartMockMatchingRule;

/// <summary>
/// The "RulePublicId" string refers to the property below by text, so the two must stay identical
/// if either is renamed.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.SmartMockMatchingRule, "RulePublicId", TeamProjectRole.Editor)]
public record UpdateSmartMockMatchingRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string FakerType,
    MatchingRuleCategory Category,
    string Remark,
    int SortOrder,
    long ModifierUserId
) : ICommand<SmartMockMatchingRuleDto>;
