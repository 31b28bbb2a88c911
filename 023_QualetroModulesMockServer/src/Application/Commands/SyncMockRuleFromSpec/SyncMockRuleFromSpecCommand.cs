/*
 * Asks to sync one mock rule from its spec, recording the modifying user, and returns a
 * SyncMockRuleFromSpecResultDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.SyncMockRuleFromSpec;

/// <summary>
/// Needs mock-server:manage plus Editor access to the project that is found through RulePublicId.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, nameof(RulePublicId), TeamProjectRole.Editor)]
public record SyncMockRuleFromSpecCommand(
    long OrganizationId,
    Guid RulePublicId,
    long ModifierUserId) : ICommand<SyncMockRuleFromSpecResultDto>;
