/*
 * Request to delete one organization variable by public id, returning no value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.DeleteOrgVariable;

[RequirePermission("org:manage-governance")]
public record DeleteOrgVariableCommand(
    Guid VariablePublicId,
    long OrganizationId
) : ICommand;
