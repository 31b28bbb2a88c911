/*
 * Request to refresh one OAuth2 token, identified by public id within a project and answered with
 * its DTO; the suite id is optional.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RefreshOAuth2Token;

[RequirePermission("tests:write")]
[RequireProjectAccess]
public record RefreshOAuth2TokenCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid TokenPublicId,
    long UserId,
    Guid? SuitePublicId = null
) : ICommand<OAuth2TokenDto>, IProjectScoped;
