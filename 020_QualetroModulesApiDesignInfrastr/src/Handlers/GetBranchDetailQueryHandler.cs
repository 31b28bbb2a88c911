/*
 * Looks up one branch's detail through a chain of queries: the project in the caller's
 * organization, the API specification in that project, then the branch, which is checked against
 * that specification through its spec version. Each lookup that finds nothing throws a
 * NotFoundException with its own code, so later steps run only after earlier ones succeed. It then
 * counts the branch's endpoints, schemas and folders, resolves the creator's public id through the
 * identity module and builds the response DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBranchDetail;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetBranchDetailQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IIdentityModule identityModule)
    : IQueryHandler<GetBranchDetailQuery, BranchDetailDto>
{
    public async Task<BranchDetailDto> Handle(GetBranchDetailQuery query, CancellationToken ct)
    {
        // Reads are untracked because nothing is modified. Matching on organization keeps other
        // organizations' projects out, and soft-deleted rows are excluded.
        var project = await projectsDbContext.Projects
                          .AsNoTracking()
                          .FirstOrDefaultAsync(p => p.PublicId == query.ProjectPublicId
                              && p.OrganizationId == query.OrganizationId
                              && !p.IsDeleted, ct)
                      ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Filtering on the internal project id found above means the spec must belong to that
        // project.
        var spec = await dbContext.ApiSpecifications
                       .AsNoTracking()
                       .FirstOrDefaultAsync(s => s.PublicId == query.SpecPublicId
                           && s.ProjectId == project.Id
                           && !s.IsDeleted, ct)
                   ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // This lookup is not scoped by spec, so a branch of another specification can match here;
        // the version check below rejects it.
        var branch = await dbContext.SpecBranches
                         .AsNoTracking()
                         .FirstOrDefaultAsync(b => b.PublicId == query.BranchPublicId
                             && !b.IsDeleted, ct)
                     ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // Branch must belong to this spec — verify via the branch's SpecVersion.
        var version = await dbContext.SpecVersions
            .AnyAsync(v => v.Id == branch.SpecVersionId && v.ApiSpecificationId == spec.Id, ct);

        // A branch from another specification gets the same error and code as a missing one.
        if (!version)
            throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // Branch-scoped counts for the detail response: rows on this
        // branch, with the "Branch" query filter bypassed.
        var endpointsOnBranch = await dbContext.Endpoints.IgnoreQueryFilters(["Branch"])
            .CountAsync(e => e.BranchId == branch.Id && !e.IsDeleted, ct);
        var schemasOnBranch = await dbContext.Schemas.IgnoreQueryFilters(["Branch"])
            .CountAsync(s => s.BranchId == branch.Id && !s.IsDeleted, ct);
        var foldersOnBranch = await dbContext.Folders.IgnoreQueryFilters(["Branch"])
            .CountAsync(f => f.BranchId == branch.Id && !f.IsDeleted, ct);

        // Only the creator's id is resolved, since it is the only user id in the response.
        var users = await UserPublicIdLookup.ResolveUsersAsync(identityModule, [branch.CreatedBy], ct);

        return new BranchDetailDto(
            Id: branch.PublicId,
            Name: branch.Name,
            Description: branch.Description,
            // Wire form is lowercase.
            Status: branch.Status.ToString().ToLowerInvariant(),
            CreatedAt: branch.CreatedAt,
            CreatedBy: UserPublicIdLookup.PublicIdOrNull(users, branch.CreatedBy),
            EndpointsOnBranch: endpointsOnBranch,
            SchemasOnBranch: schemasOnBranch,
            FoldersOnBranch: foldersOnBranch);
    }
}
