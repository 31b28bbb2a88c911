/*
 * Carries a custom role's public id, a numeric organization id and a user id, under the permission
 * string org:manage-settings.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteCustomRole;

[RequirePermission(new[] { "org:manage-settings" })]
public record DeleteCustomRoleCommand(Guid PublicId, long OrganizationId, long UserId) : ICommand;
