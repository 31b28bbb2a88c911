/*
 * Marks a shared schema as deleted and logs it, first checking that the schema belongs to the
 * caller's project. The project id comes from the project's public id and organization, then the
 * project's library, then the schema in that library. Either lookup that finds nothing throws a
 * not-found error before any change is made.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSharedSchema;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteSharedSchemaCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ILogger<DeleteSharedSchemaCommandHandler> logger)
    : ICommandHandler<DeleteSharedSchemaCommand>
{
    public async Task Handle(DeleteSharedSchemaCommand request, CancellationToken cancellationToken)
    {
        // The internal project id resolved here, scoped to the organization, limits the library
        // lookup that follows.
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the id is projected, so no library entity is loaded, and libraries already flagged
        // deleted are skipped.
        var library = await dbContext.ComponentLibraries
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Filtering on the library id means a schema public id from another project's library
        // gives not found instead of being deleted.
        var schema = await dbContext.SharedSchemas.FirstOrDefaultAsync(
            s => s.PublicId == request.SharedSchemaPublicId && s.ComponentLibraryId == library.Id && !s.IsDeleted,
            cancellationToken)
            ?? throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        // Both audit calls change the tracked entity before the single save, so deletion and
        // modification info are stored together.
        schema.Delete(request.UserId);
        schema.SetModified(request.UserId);

        await dbContext.SaveChangesAsync(cancellationToken);

        // Logging runs only after the save completes without throwing.
        logger.LogInformation("Deleted shared schema '{Name}' (PublicId: {PublicId})", schema.Name, schema.PublicId);
    }
}
