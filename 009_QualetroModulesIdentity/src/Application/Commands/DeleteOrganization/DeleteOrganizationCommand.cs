/*
 * Carries an organization public id, a ConfirmationName string and a user id, under the permission
 * string org:delete.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteOrganization;

[RequirePermission(new[] { "org:delete" })]
public record DeleteOrganizationCommand(
    Guid OrganizationPublicId,
    string ConfirmationName,
    long UserId) : ICommand;
