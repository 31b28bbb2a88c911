/*
 * Marks a user's onboarding as complete. It loads the tracked user by internal id, throws
 * NotFoundException with code USER_NOT_FOUND when no row matches, then calls the entity's
 * CompleteOnboarding and saves, so whatever that method changes on the user is persisted.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Identity.Application.Commands.CompleteOnboarding;
using Qualetro.Modules.Identity.Infrastructure.Data;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class CompleteOnboardingCommandHandler : ICommandHandler<CompleteOnboardingCommand>
{
    private readonly IdentityDbContext _dbContext;

    public CompleteOnboardingCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(CompleteOnboardingCommand request, CancellationToken cancellationToken)
    {
        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        if (user is null)
            throw new NotFoundException("User not found.", "USER_NOT_FOUND");

        user.CompleteOnboarding();
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
