using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.CreateSmartMockMatchingRule;

/// <summary>
/// 命令：创建一条 Mock Server 智能匹配规则。
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Admin)]
public record CreateSmartMockMatchingRuleCommand(
    long OrganizationId,
    Guid MockServerPublicId,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string FakerType,
    MatchingRuleCategory Category,
    string Remark,
    int SortOrder,
    long CreatorUserId) : ICommand<SmartMockMatchingRuleDto>;
