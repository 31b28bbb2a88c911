/*
 * Asks to delete an organization shared response; the acting user is passed as UserId.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgSharedResponse;

/// <summary>
/// The record is not project-scoped, so only this permission is declared.
/// </summary>
[RequirePermission(Permissions.OrgManageGovernance)]
public record DeleteOrgSharedResponseCommand(
    long OrganizationId,
    Guid SharedResponsePublicId,
    long UserId) : ICommand;
