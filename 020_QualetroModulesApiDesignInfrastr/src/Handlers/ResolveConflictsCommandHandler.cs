/*
 * Replaces the whole set of merge resolutions stored for one branch of an API specification. The
 * handler follows a chain of lookups: the project within the organization, then the specification
 * within that project, then the branch through a spec version of that specification. It throws
 * not-found at the first missing link and rejects branches that are not active. It then deletes
 * the branch's existing resolutions and adds the command's resolutions, committing both in a
 * single save.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Projects.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Application.Commands.ResolveConflicts;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

public class ResolveConflictsCommandHandler : ICommandHandler<ResolveConflictsCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ResolveConflictsCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ResolveConflictsCommand command, CancellationToken ct)
    {
        // Only the project's Id is used later, to scope the specification lookup; filtering on
        // OrganizationId keeps a caller from reaching another organization's project by public id.
        var project = await _projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == command.ProjectPublicId
                && p.OrganizationId == command.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == command.SpecPublicId
                && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // A branch links to a spec version rather than to the specification, so the Any subquery
        // accepts the branch only when its spec version belongs to the specification found above.
        var branch = await _dbContext.SpecBranches
            .FirstOrDefaultAsync(b => b.PublicId == command.BranchPublicId && !b.IsDeleted
                && _dbContext.SpecVersions.Any(v => v.Id == b.SpecVersionId && v.ApiSpecificationId == spec.Id), ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // This check runs before anything is removed, so a rejected branch keeps its existing
        // resolutions.
        if (branch.Status != BranchStatus.Active)
            throw new ConflictException("Only active branches can have conflicts resolved.", "BRANCH_NOT_ACTIVE");

        // Remove existing resolutions for this branch
        var existing = await _dbContext.MergeResolutions
            .Where(r => r.BranchId == branch.Id)
            .ToListAsync(ct);
        // Removal is only staged here, so a command with an empty Resolutions list ends up
        // clearing every resolution for the branch.
        _dbContext.MergeResolutions.RemoveRange(existing);

        // Add new resolutions
        foreach (var resolution in command.Resolutions)
        {
            var entity = MergeResolution.Create(
                branch.Id,
                resolution.EntityType,
                resolution.EntityPublicId,
                resolution.Field,
                resolution.ResolutionType,
                command.UserId,
                resolution.CustomValue);
            _dbContext.MergeResolutions.Add(entity);
        }

        // Deletes and inserts go through one SaveChangesAsync, so an exception thrown before or
        // during the save leaves the previous resolutions in place.
        await _dbContext.SaveChangesAsync(ct);
    }
}
