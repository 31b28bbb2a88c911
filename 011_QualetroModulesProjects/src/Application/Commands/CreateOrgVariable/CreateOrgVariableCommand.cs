/*
 * Describes a request to create an organization-level variable, either plain or secret, returning
 * its DTO and tied to the acting user.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.CreateOrgVariable;

[RequirePermission("org:manage-governance")]
public record CreateOrgVariableCommand(
    string Key,
    string Value,
    bool IsSecret,
    string? Description,
    long OrganizationId,
    long UserId
) : ICommand<OrgVariableDto>;
