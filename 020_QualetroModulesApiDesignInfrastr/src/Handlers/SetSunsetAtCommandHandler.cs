/*
 * Sets or clears the sunset stamp on one spec version by resolving identifiers in a fixed order:
 * project within the organization, then specification within that project, then version within
 * that specification. Each step scopes the next, so a version is matched only when it belongs to
 * the requested project and organization.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SetSunsetAt;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Stamps <c>version.SunsetAt</c> on a specific <see cref="SpecVersion"/>.
/// Null clears the stamp.
/// </summary>
public class SetSunsetAtCommandHandler : ICommandHandler<SetSunsetAtCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SetSunsetAtCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(SetSunsetAtCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Read untracked and projected to its key alone, since the spec's id is only used to scope
        // the version lookup.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Tracked on purpose, so the change made by SetSunsetAt is picked up by SaveChangesAsync
        // below.
        var version = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v =>
                v.PublicId == request.VersionPublicId &&
                v.ApiSpecificationId == spec.Id,
                cancellationToken);
        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        version.SetSunsetAt(request.SunsetAt);
        // Only the ApiDesign context is saved, because the projects context is used only for
        // reading.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
