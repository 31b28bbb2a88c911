/*
 * Updates a specification's editable fields under an optimistic concurrency check and returns the
 * new row version. Edit permission is checked before anything is read. The project id and a
 * non-deleted spec in that project are then resolved. A clash of name and version with another
 * live spec in the project is rejected before the client's expected row version is applied and the
 * save runs.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateApiSpec;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateApiSpecCommandHandler : ICommandHandler<UpdateApiSpecCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IResourceAuthorizationService _authService;

    public UpdateApiSpecCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _authService = authService;
    }

    public async Task<ConcurrencyResult> Handle(UpdateApiSpecCommand request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .FirstOrDefaultAsync(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted, cancellationToken);

        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The duplicate query runs only when name or version changes, so an edit to the
        // description alone skips it. Example: renaming Orders 1.0 to Orders 2.0 fails if another
        // non-deleted spec in the project is already Orders 2.0. The spec's own row and deleted
        // rows are excluded.
        if (spec.Name != request.Name || spec.Version != request.Version)
        {
            var exists = await _dbContext.ApiSpecifications.AnyAsync(
                s => s.ProjectId == projectId && s.Name == request.Name && s.Version == request.Version && s.Id != spec.Id && !s.IsDeleted, cancellationToken);

            if (exists)
                throw new ConflictException($"Specification '{request.Name}' version '{request.Version}' already exists.", "SPEC_VERSION_EXISTS");
        }

        // Overwriting the tracked original value makes EF Core compare the stored row version with
        // the one the client last saw. A save after someone else's edit then fails instead of
        // silently overwriting it.
        _dbContext.Entry(spec).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        spec.Update(request.Name, request.Version, request.Description, request.BasePath, request.ServerUrl);
        spec.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Returned after the save so the client can send it as its next expected version.
        return new ConcurrencyResult(spec.RowVersion);
    }
}
