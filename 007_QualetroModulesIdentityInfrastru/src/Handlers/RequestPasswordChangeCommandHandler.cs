/*
 * Looks up a user by internal Id without change tracking, because the row is only read, and then
 * asks the Auth0 management service to send a password change for that user's email. A missing
 * user ends the flow with a not-found error before any external call is made.
 */
using Qualetro.Modules.Identity.Application.Commands.RequestPasswordChange;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RequestPasswordChangeCommandHandler : ICommandHandler<RequestPasswordChangeCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IAuth0ManagementService _auth0Service;

    public RequestPasswordChangeCommandHandler(IdentityDbContext dbContext, IAuth0ManagementService auth0Service)
    {
        _dbContext = dbContext;
        _auth0Service = auth0Service;
    }
    public async Task Handle(RequestPasswordChangeCommand request, CancellationToken cancellationToken)
    {
        // Get user's email
        var user = await _dbContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        if (user is null)
        {
            // The error carries the code USER_NOT_FOUND with the message, and on this path Auth0
            // is never called.
            throw new NotFoundException($"User with Id {request.UserId} not found.", "USER_NOT_FOUND");
        }

        // Trigger Auth0 password change email
        await _auth0Service.RequestPasswordChangeAsync(user.Email, cancellationToken);
    }
}
