/*
 * Deletes one shared response from an organization's component library: it finds the org's
 * non-deleted library, then the non-deleted response with the given public id in that library,
 * calls the entity's delete and modified markers with the requesting user, and saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgSharedResponse;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteOrgSharedResponseCommandHandler(
    ApiDesignDbContext dbContext,
    ILogger<DeleteOrgSharedResponseCommandHandler> logger)
    : ICommandHandler<DeleteOrgSharedResponseCommand>
{
    public async Task Handle(DeleteOrgSharedResponseCommand request, CancellationToken cancellationToken)
    {
        // Only the library Id is projected, since the next query needs nothing else.
        var library = await dbContext.ComponentLibraries
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Matching on ComponentLibraryId scopes the lookup to the caller's organization, so a
        // public id from another org's library yields not found.
        var response = await dbContext.SharedResponses
            .FirstOrDefaultAsync(
                r => r.PublicId == request.SharedResponsePublicId
                     && r.ComponentLibraryId == library.Id
                     && !r.IsDeleted,
                cancellationToken);

        if (response is null)
            throw new NotFoundException("Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");

        response.Delete(request.UserId);
        response.SetModified(request.UserId);

        await dbContext.SaveChangesAsync(cancellationToken);

        // Runs only after SaveChangesAsync completes; a failed save throws and skips this log.
        logger.LogInformation(
            "Deleted org shared response '{Name}' (PublicId: {PublicId})",
            response.Name,
            response.PublicId);
    }
}
