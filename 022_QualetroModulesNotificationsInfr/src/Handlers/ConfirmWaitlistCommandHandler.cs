/*
 * Confirms a waitlist signup from a raw token by hashing it with WaitlistEntry.HashToken, finding
 * the entry with that stored hash, and calling its Confirm with the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Commands.ConfirmWaitlist;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class ConfirmWaitlistCommandHandler : ICommandHandler<ConfirmWaitlistCommand, ConfirmWaitlistResponse>
{
    private readonly NotificationsDbContext _dbContext;

    public ConfirmWaitlistCommandHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ConfirmWaitlistResponse> Handle(ConfirmWaitlistCommand request, CancellationToken cancellationToken)
    {
        // Blank or whitespace tokens return false before any database query.
        if (string.IsNullOrWhiteSpace(request.Token))
        {
            return new ConfirmWaitlistResponse(false);
        }

        // The lookup matches on the hash, so the raw token is never compared with stored data.
        var hash = WaitlistEntry.HashToken(request.Token);
        var entry = await _dbContext.WaitlistEntries
            .FirstOrDefaultAsync(e => e.ConfirmationTokenHash == hash, cancellationToken);

        if (entry is null)
        {
            return new ConfirmWaitlistResponse(false);
        }

        var confirmed = entry.Confirm(DateTime.UtcNow);
        // Confirm's result decides both whether anything is saved and the returned flag; a false
        // result writes nothing.
        if (confirmed)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        return new ConfirmWaitlistResponse(confirmed);
    }
}
