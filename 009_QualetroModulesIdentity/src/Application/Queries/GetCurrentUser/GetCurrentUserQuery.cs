/*
 * Asks for one UserDto, identified solely by the numeric user identifier the query carries.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetCurrentUser;

[RequireAuthenticatedUser]
public record GetCurrentUserQuery(
    long UserId
) : IQuery<UserDto>;
