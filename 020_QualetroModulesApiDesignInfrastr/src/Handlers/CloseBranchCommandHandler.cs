/*
 * Closes an active branch of an API specification and calls Delete on everything that belongs to
 * that branch. Handle first resolves the project within the caller's organization, then the
 * specification within that project, then the branch. It checks that the branch's spec version
 * belongs to that specification before changing anything. The branch and its content are tracked
 * by the ApiDesign context, so the single SaveChangesAsync at the end writes the status change and
 * all deletions together.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CloseBranch;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CloseBranchCommandHandler : ICommandHandler<CloseBranchCommand>, IRequestHandler<CloseBranchCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Only used for the read-only project lookup; nothing is saved through this context.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public CloseBranchCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(CloseBranchCommand command, CancellationToken ct)
    {
        // Scoping by OrganizationId means a project public id from another organization gives the
        // same not-found error as a missing one.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.PublicId == command.ProjectPublicId &&
                p.OrganizationId == command.OrganizationId &&
                !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Read without tracking because only spec.Id is used afterwards, to link the spec to its
        // branch.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == command.SpecPublicId &&
                s.ProjectId == project.Id &&
                !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Tracked on purpose, because Close changes this entity and the final save must persist
        // that change. The query is not limited to the specification, so the next check supplies
        // that scope.
        var branch = await _dbContext.SpecBranches
            .FirstOrDefaultAsync(b =>
                b.PublicId == command.BranchPublicId &&
                !b.IsDeleted, ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        var specVersionBelongsToSpec = await _dbContext.SpecVersions
            .AnyAsync(v => v.Id == branch.SpecVersionId && v.ApiSpecificationId == spec.Id, ct);
        // A branch whose spec version belongs to a different specification gets the same
        // BRANCH_NOT_FOUND error as a missing branch.
        if (!specVersionBelongsToSpec)
            throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // For example, closing the same branch twice succeeds the first time, then this check
        // throws a conflict once Close has changed its status.
        if (branch.Status != BranchStatus.Active)
            throw new ConflictException("Only active branches can be closed.", "BRANCH_NOT_ACTIVE");

        // Only updates the tracked entity; nothing is written unless every following query
        // succeeds and the save runs.
        branch.Close();

        // Delete all branch content in a single save.
        // The "Branch" query filter is ignored; already-deleted records are skipped.
        var endpoints = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.BranchId == branch.Id && !e.IsDeleted)
            .ToListAsync(ct);
        // Each entity's Delete receives the acting user's id from the command.
        foreach (var e in endpoints) e.Delete(command.UserId);

        var schemas = await _dbContext.Schemas
            .IgnoreQueryFilters(["Branch"])
            .Where(s => s.BranchId == branch.Id && !s.IsDeleted)
            .ToListAsync(ct);
        foreach (var s in schemas) s.Delete(command.UserId);

        var folders = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .Where(f => f.BranchId == branch.Id && !f.IsDeleted)
            .ToListAsync(ct);
        foreach (var f in folders) f.Delete(command.UserId);

        var parameters = await _dbContext.EndpointParameters
            .IgnoreQueryFilters(["Branch"])
            .Where(p => p.BranchId == branch.Id && !p.IsDeleted)
            .ToListAsync(ct);
        foreach (var p in parameters) p.Delete(command.UserId);

        var responses = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Where(r => r.BranchId == branch.Id && !r.IsDeleted)
            .ToListAsync(ct);
        foreach (var r in responses) r.Delete(command.UserId);

        var bodies = await _dbContext.EndpointRequestBodies
            .IgnoreQueryFilters(["Branch"])
            .Where(rb => rb.BranchId == branch.Id && !rb.IsDeleted)
            .ToListAsync(ct);
        foreach (var rb in bodies) rb.Delete(command.UserId);

        var requirements = await _dbContext.EndpointSecuritySchemes
            .IgnoreQueryFilters(["Branch"])
            .Where(es => es.BranchId == branch.Id && !es.IsDeleted)
            .ToListAsync(ct);
        foreach (var r in requirements) r.Delete(command.UserId);

        // If any earlier step throws or is cancelled, this save is never reached, and neither the
        // close nor any deletion from this call is written.
        await _dbContext.SaveChangesAsync(ct);
    }
}
