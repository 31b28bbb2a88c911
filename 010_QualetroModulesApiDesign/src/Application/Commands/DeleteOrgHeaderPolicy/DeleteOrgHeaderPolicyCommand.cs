/*
 * Asks to delete one organization header policy and records which user deletes it.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgHeaderPolicy;

/// <summary>
/// Unlike the parameter commands, no project access role is needed.
/// </summary>
[RequirePermission(Permissions.OrgManageGovernance)]
public record DeleteOrgHeaderPolicyCommand(
    long OrganizationId,
    Guid HeaderPolicyPublicId,
    long DeleterUserId) : ICommand;
