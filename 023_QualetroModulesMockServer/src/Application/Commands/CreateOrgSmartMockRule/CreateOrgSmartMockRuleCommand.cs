using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.CreateOrgSmartMockRule;

/// <summary>
/// 创建全局级通用的智能匹配规则。(Org-level 权限管控：权限基准)
/// </summary>
[RequirePermission("org:manage-governance")]
public record CreateOrgSmartMockRuleCommand(
    long OrganizationId,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string FakerType,
    MatchingRuleCategory Category,
    string Remark,
    int SortOrder,
    long CreatorUserId) : ICommand<OrgSmartMockMatchingRuleDto>;
