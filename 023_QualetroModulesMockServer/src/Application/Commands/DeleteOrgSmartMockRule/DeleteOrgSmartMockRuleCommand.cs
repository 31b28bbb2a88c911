/*
 * Carries the request to delete an organization-level smart mock rule; it needs only the
 * governance permission and declares no project access check.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.DeleteOrgSmartMockRule;

[RequirePermission("org:manage-governance")]
public record DeleteOrgSmartMockRuleCommand(
    long OrganizationId,
    Guid RulePublicId,
    long DeleterUserId
) : ICommand;
