/*
 * Command asking to update one organization smart mock rule, found by OrganizationId plus
 * RulePublicId, that yields the updated rule as a DTO.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.UpdateOrgSmartMockRule;

/// <summary>
/// Unlike the defaults command, there is no ExpectedRowVersion token, and only FakerType and Remark
/// may be null.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgSmartMockRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string? FakerType,
    MatchingRuleCategory Category,
    string? Remark,
    int SortOrder,
    long ModifierUserId) : ICommand<OrgSmartMockMatchingRuleDto>;
