/*
 * Changes the release notes of one mutable API specification version and returns its new row
 * version. Project, specification and version are resolved in turn, each lookup scoped to the one
 * before, and the caller's expected row version becomes the concurrency baseline for the save.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSpecVersion;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateSpecVersionCommandHandler : ICommandHandler<UpdateSpecVersionCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateSpecVersionCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext
    )
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ConcurrencyResult> Handle(
        UpdateSpecVersionCommand request,
        CancellationToken cancellationToken
    )
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            cancellationToken
        );

        // Only the internal Id is selected, because it is needed just to scope the version lookup;
        // a specification public id from another project yields SPEC_NOT_FOUND.
        var spec = await _dbContext
            .ApiSpecifications.Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // Loaded with tracking, unlike the specification, because the changes below are saved
        // through this context.
        var version = await _dbContext.SpecVersions.FirstOrDefaultAsync(
            v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id,
            cancellationToken
        );

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        if (!version.IsMutable)
        {
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE"
            );
        }

        // Swaps the loaded row version for the one the client read, so EF Core's concurrency check
        // compares against the client's copy; a version edited in between makes SaveChangesAsync
        // fail instead of being overwritten.
        _dbContext.Entry(version).Property(e => e.RowVersion).OriginalValue =
            request.ExpectedRowVersion;

        version.UpdateReleaseNotes(request.ReleaseNotes);
        version.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Read after the save so the caller gets the token it must send with its next update.
        return new ConcurrencyResult(version.RowVersion);
    }
}
