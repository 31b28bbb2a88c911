/*
 * Deletes every request log of one mock server after confirming the server belongs to the
 * requesting organization, raising a not-found error otherwise.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.ClearRequestLogs;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class ClearRequestLogsCommandHandler
    : ICommandHandler<ClearRequestLogsCommand>
{
    private readonly MockServerDbContext _dbContext;

    public ClearRequestLogsCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ClearRequestLogsCommand request, CancellationToken cancellationToken)
    {
        // Only the internal Id is projected, since it is all the delete needs.
        var mockServer = await _dbContext.MockServers
            .AsNoTracking()
            .Where(m => m.PublicId == request.MockServerPublicId && m.OrganizationId == request.OrganizationId)
            .Select(m => new { m.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (mockServer is null)
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");

        // ExecuteDeleteAsync runs a single set-based delete in the database without loading rows
        // or calling SaveChangesAsync; a server with no logs simply deletes nothing.
        await _dbContext.MockRequestLogs
            .Where(l => l.MockServerId == mockServer.Id)
            .ExecuteDeleteAsync(cancellationToken);
    }
}
