/*
 * Deletes an organization's mock server: it loads the server with its rules, marks each rule and
 * the server deleted by the deleting user, removes the server's request logs, saves, then
 * publishes a lifecycle event. A missing server throws NotFoundException. A failed publish is only
 * logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.MockServer.Application.Commands.DeleteMockServer;
using Qualetro.Modules.MockServer.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class DeleteMockServerCommandHandler : ICommandHandler<DeleteMockServerCommand>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<DeleteMockServerCommandHandler> _logger;

    public DeleteMockServerCommandHandler(
        MockServerDbContext dbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<DeleteMockServerCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(DeleteMockServerCommand request, CancellationToken cancellationToken)
    {
        // Matching on both public id and organization means a server of another organization is
        // reported as not found, the same as an absent one. Rules are included so the loop below
        // has them to mark.
        var mockServer = await _dbContext.MockServers
            .Include(m => m.Rules)
            .FirstOrDefaultAsync(
                m => m.PublicId == request.MockServerPublicId &&
                     m.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (mockServer == null)
        {
            throw new NotFoundException(
                $"Mock server {request.MockServerPublicId} not found.",
                "MOCK_SERVER_NOT_FOUND");
        }

        // Name, public id and project are kept in locals for the event built after the save.
        var serverPublicId = mockServer.PublicId;
        var serverName = mockServer.Name;
        var projectId = mockServer.ProjectId;

        // Soft-delete all rules
        foreach (var rule in mockServer.Rules)
        {
            rule.Delete(request.DeleterUserId);
        }

        mockServer.Delete(request.DeleterUserId);

        // Hard-delete traffic logs
        await _dbContext.MockRequestLogs
            .Where(l => l.MockServerId == mockServer.Id)
            .ExecuteDeleteAsync(cancellationToken);

        // ExecuteDeleteAsync above has already sent its own DELETE to the database, so this save
        // writes only the tracked rule and server changes, and the logs stay removed even if it
        // throws.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish lifecycle event (best-effort)
        try
        {
            // The display name falls back from Name to Email to "Unknown". Publishing runs only
            // after the save, and errors here are logged and swallowed, so the caller still sees a
            // successful delete.
            var deletedByName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                MockServerLifecycleEvent.Disabled(
                    request.OrganizationId,
                    projectId,
                    request.DeleterUserId,
                    deletedByName,
                    serverPublicId,
                    serverName),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to publish lifecycle event for mock server deletion");
        }
    }
}
