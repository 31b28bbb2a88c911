/*
 * Asks to reorder one mock server's rules, given as a list of rule public ids, with no result
 * value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.ReorderMockRules;

/// <summary>
/// Project access is looked up through the mock server id and requires the Editor role.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, nameof(MockServerPublicId), TeamProjectRole.Editor)]
public record ReorderMockRulesCommand(
    long OrganizationId,
    Guid MockServerPublicId,
    IReadOnlyList<Guid> RulePublicIds,
    long ModifierUserId) : ICommand;
