/*
 * Carries the public ids of an organization and an SSO connection plus a user id, under the
 * permission string org:manage-security.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteSsoConnection;

[RequirePermission(new[] { "org:manage-security" })]
public record DeleteSsoConnectionCommand(
    Guid OrganizationPublicId,
    Guid ConnectionPublicId,
    long UserId) : ICommand;
