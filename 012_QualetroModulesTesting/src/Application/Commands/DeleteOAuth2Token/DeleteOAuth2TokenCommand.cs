/*
 * Requests deleting one OAuth2 token, found by public id within a project; it needs "tests:write"
 * and Editor access.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteOAuth2Token;

[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteOAuth2TokenCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid TokenPublicId,
    long UserId
) : ICommand, IProjectScoped;
