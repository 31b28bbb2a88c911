/*
 * Deletes one shared schema from an organization's component library by resolving the org's
 * non-deleted library, finding the non-deleted schema with the given public id in it, calling the
 * entity's delete and modified markers with the requesting user, and saving.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgSharedSchema;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteOrgSharedSchemaCommandHandler(
    ApiDesignDbContext dbContext,
    ILogger<DeleteOrgSharedSchemaCommandHandler> logger)
    : ICommandHandler<DeleteOrgSharedSchemaCommand>
{
    public async Task Handle(DeleteOrgSharedSchemaCommand request, CancellationToken cancellationToken)
    {
        // The anonymous projection fetches just the Id needed to scope the schema query.
        var library = await dbContext.ComponentLibraries
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // The ComponentLibraryId condition ties the schema to this organization's library; a
        // schema from any other library is reported as not found.
        var schema = await dbContext.SharedSchemas
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SharedSchemaPublicId
                     && s.ComponentLibraryId == library.Id
                     && !s.IsDeleted,
                cancellationToken);

        if (schema is null)
            throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        schema.Delete(request.UserId);
        schema.SetModified(request.UserId);

        await dbContext.SaveChangesAsync(cancellationToken);

        // Reached only when the save succeeded, because an exception from SaveChangesAsync leaves
        // the method first.
        logger.LogInformation(
            "Deleted org shared schema '{Name}' (PublicId: {PublicId})",
            schema.Name,
            schema.PublicId);
    }
}
