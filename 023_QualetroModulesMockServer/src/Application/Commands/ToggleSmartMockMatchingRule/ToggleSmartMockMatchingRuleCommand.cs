using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.ToggleSmartMockMatchingRule;

/// <summary>
/// Bir Smart Mock Matching rule'u aktif/pasif (is_enabled) yapar. Match-based
/// authorization (<see cref="RequireProjectAccessViaAttribute"/>) — yalnız
/// member'lık; sahiplik kuralı <see cref="ToggleSmartMockMatchingRuleCommandValidator"/>
/// + handler tarafında. Değişimi audit log'a "updated" olarak yazılır
/// (<c>mock_rule_log.operation</c> yalnız add/edit/delete bekliyor; IsEnabled
/// değişikliği <c>details</c> JSON'unda fingerprint'lenir — handler davranışı).
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(
    ProjectScopedResource.SmartMockMatchingRule,
    nameof(RulePublicId),
    TeamProjectRole.Editor)]
public record ToggleSmartMockMatchingRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    bool IsEnabled,
    long ModifierUserId)
    : ICommand;
