/*
 * Lists the non-deleted branches of one spec version, newest first. Each lookup scopes the next by
 * internal id: the project must belong to the caller's organization, the specification to that
 * project, and the version to that specification. The first lookup reads the projects database;
 * the others read the API design database. Branch creators' internal ids are then turned into user
 * public ids through the identity module.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBranches;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateBranch;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetBranchesQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IIdentityModule identityModule)
    : IQueryHandler<GetBranchesQuery, BranchListDto>
{
    public async Task<BranchListDto> Handle(GetBranchesQuery query, CancellationToken ct)
    {
        // A project that is soft-deleted or in another organization gives the same not-found error
        // as a missing one.
        var project = await projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.PublicId == query.ProjectPublicId
                && p.OrganizationId == query.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on project.Id stops a spec public id from another project from being found
        // through this project.
        var spec = await dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == query.SpecPublicId
                && s.ProjectId == project.Id
                && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions.AsNoTracking()
            .FirstOrDefaultAsync(v =>
                v.PublicId == query.VersionPublicId
                && v.ApiSpecificationId == spec.Id
                && !v.IsDeleted, ct)
            ?? throw new NotFoundException("Spec version not found.", "VERSION_NOT_FOUND");

        // The projection loads only the listed columns and is materialized before any creator
        // lookup.
        var branches = await dbContext.SpecBranches.AsNoTracking()
            .Where(b => b.SpecVersionId == version.Id && !b.IsDeleted)
            .OrderByDescending(b => b.CreatedAt)
            .Select(b => new
            {
                b.PublicId, b.Name, b.Description, b.Status,
                b.CreatedAt, b.CreatedBy
            })
            .ToListAsync(ct);

        // All creator ids go to the identity module in a single call rather than one call per
        // branch.
        var creatorPublicIds = await UserPublicIdLookup.ResolveUsersAsync(
            identityModule,
            branches.Select(b => b.CreatedBy),
            ct);

        // The status enum goes out as its lowercased member name, so a member named Open becomes
        // "open".
        var dtos = branches.Select(b => new BranchDto(
            b.PublicId, b.Name, b.Description,
            b.Status.ToString().ToLowerInvariant(),
            b.CreatedAt,
            UserPublicIdLookup.PublicIdOrNull(creatorPublicIds, b.CreatedBy)))
            .ToList();

        // The count is simply the number of items returned, because no paging is applied.
        return new BranchListDto(dtos, dtos.Count);
    }
}
