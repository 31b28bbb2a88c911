/*
 * Asks to delete one organization header component, identified by organization id and public id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgHeaderComponent;

/// <summary>
/// Only the governance permission is declared; no project role is required.
/// </summary>
[RequirePermission(Permissions.OrgManageGovernance)]
public record DeleteOrgHeaderComponentCommand(
    long OrganizationId,
    Guid HeaderComponentPublicId,
    long DeleterUserId) : ICommand;
