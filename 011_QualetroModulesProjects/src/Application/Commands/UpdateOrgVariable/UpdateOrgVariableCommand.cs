/*
 * Request to change an organization variable's value, secret flag and description; its command
 * result type is OrgVariableDto.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.UpdateOrgVariable;

/// <summary>
/// The only requirement this command declares is the org:manage-governance permission.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgVariableCommand(
    Guid VariablePublicId,
    string? Value,
    bool IsSecret,
    string? Description,
    long OrganizationId,
    long UserId) : ICommand<OrgVariableDto>;
