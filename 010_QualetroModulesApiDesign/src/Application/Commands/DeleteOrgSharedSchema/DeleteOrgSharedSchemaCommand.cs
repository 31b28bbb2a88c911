/*
 * Asks to delete an organization shared schema; the acting user is passed as UserId.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgSharedSchema;

/// <summary>
/// Gated like the other organization deletions, by the governance permission alone.
/// </summary>
[RequirePermission(Permissions.OrgManageGovernance)]
public record DeleteOrgSharedSchemaCommand(
    long OrganizationId,
    Guid SharedSchemaPublicId,
    long UserId) : ICommand;
