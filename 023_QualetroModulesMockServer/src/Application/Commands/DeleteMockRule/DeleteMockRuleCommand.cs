using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.DeleteMockRule;

/// <summary>
/// 删除 Mock Server 层的静态匹配规则。(双重拦截：权限基准 + 项目隔离)
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, "MockRulePublicId", TeamProjectRole.Admin)]
public record DeleteMockRuleCommand(long OrganizationId, Guid MockRulePublicId, long DeleterUserId) : ICommand;
