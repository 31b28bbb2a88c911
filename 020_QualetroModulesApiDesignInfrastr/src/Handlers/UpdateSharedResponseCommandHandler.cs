/*
 * Updates a shared response in a project's component library, using the caller's row version for
 * optimistic concurrency. The project id comes from the projects context, and the lookups then
 * narrow from the project's non-deleted library to the target response inside it. A name already
 * held by another live response in that library is rejected before any change is made. The
 * response is then updated, stamped with the modifier and saved, and its new row version is
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSharedResponse;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateSharedResponseCommandHandler : ICommandHandler<UpdateSharedResponseCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<UpdateSharedResponseCommandHandler> _logger;

    public UpdateSharedResponseCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ILogger<UpdateSharedResponseCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task<ConcurrencyResult> Handle(UpdateSharedResponseCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var library = await _dbContext.ComponentLibraries
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
        {
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");
        }

        // Filtering by the library id keeps a response from another project's library from being
        // found through this project.
        var response = await _dbContext.SharedResponses
            .FirstOrDefaultAsync(r => r.PublicId == request.SharedResponsePublicId && r.ComponentLibraryId == library.Id && !r.IsDeleted, cancellationToken);

        if (response is null)
        {
            throw new NotFoundException("Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");
        }

        // Trimming makes " Orders " clash with an existing "Orders".
        var trimmedName = request.Name.Trim();

        var nameConflict = await _dbContext.SharedResponses
            .AnyAsync(r => r.ComponentLibraryId == library.Id && r.Name == trimmedName && r.Id != response.Id && !r.IsDeleted, cancellationToken);

        if (nameConflict)
        {
            throw new ConflictException($"Shared response '{trimmedName}' already exists in this library.", "SHARED_RESPONSE_EXISTS");
        }

        // Setting the original value makes the save's concurrency check compare against the
        // version the caller last read, not the one just loaded.
        _dbContext.Entry(response).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        response.Update(
            request.Name,
            request.Description,
            request.ContentType,
            request.SchemaJson,
            request.Headers,
            request.Example);

        response.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Updated shared response '{Name}' (PublicId: {PublicId}) to version {Version}",
            response.Name, response.PublicId, response.Version);

        // The caller sends this row version as the expected version on its next update.
        return new ConcurrencyResult(response.RowVersion);
    }
}
