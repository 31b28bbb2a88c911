/*
 * Carries the request to delete one smart mock matching rule in an organization.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.DeleteSmartMockMatchingRule;

[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.SmartMockMatchingRule, "RulePublicId", TeamProjectRole.Admin)]
public record DeleteSmartMockMatchingRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    long DeleterUserId
) : ICommand;
