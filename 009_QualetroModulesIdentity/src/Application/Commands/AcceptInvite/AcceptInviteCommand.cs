using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.AcceptInvite;

/// <summary>
/// Caller must be authenticated.
/// </summary>
[RequireAuthenticatedUser]
public record AcceptInviteCommand(
    string Token,
    long UserId
) : ICommand<OrganizationDto>;
