/*
 * Lists the merge requests that target versions of one API specification, scoped by organization
 * and project. The project is resolved first, then the specification within that project, then the
 * specification's non-deleted version ids. Merge requests whose target version is among those ids
 * are loaded newest first, with branch fields and reviewer counts projected inside the query.
 * Creator user ids are then resolved to public ids through the identity module in a single call
 * before the DTOs are built. All reads use no-tracking queries.
 */
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergeRequests;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetMergeRequestsQueryHandler
    : IQueryHandler<GetMergeRequestsQuery, MergeRequestListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IIdentityModule _identityModule;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetMergeRequestsQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _identityModule = identityModule;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MergeRequestListDto> Handle(
        GetMergeRequestsQuery query, CancellationToken ct)
    {
        // The filter checks the organization as well as the public id, so a project from another
        // organization fails with PROJECT_NOT_FOUND.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.PublicId == query.ProjectPublicId
                && p.OrganizationId == query.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The specification must belong to the resolved project, so a specification id from
        // another project fails with SPEC_NOT_FOUND.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == query.SpecPublicId
                && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // These ids are loaded into memory and passed to the Contains filter below; if the list is
        // empty, no merge requests match and the result is empty with a count of 0.
        var versionIds = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && !v.IsDeleted)
            .Select(v => v.Id)
            .ToListAsync(ct);

        // The database computes the reviewer counts in the projection, so reviewer rows are never
        // loaded; for example, three reviewers with two Approved give ReviewerCount 3 and
        // ApprovedCount 2.
        var mergeRequests = await _dbContext.MergeRequests
            .AsNoTracking()
            .Include(m => m.SourceBranch)
            .Include(m => m.Reviewers)
            .Where(m => versionIds.Contains(m.TargetSpecVersionId) && !m.IsDeleted)
            .OrderByDescending(m => m.CreatedAt)
            .Select(m => new
            {
                m.PublicId,
                m.Title,
                m.Description,
                m.Status,
                BranchPublicId = m.SourceBranch.PublicId,
                BranchName = m.SourceBranch.Name,
                m.CreatedAt,
                m.CreatedBy,
                m.HasBreakingChanges,
                m.RequiresExplicitApproval,
                ReviewerCount = m.Reviewers.Count,
                ApprovedCount = m.Reviewers.Count(r => r.ReviewStatus == Domain.Enums.ReviewStatus.Approved),
                m.EndpointsAdded,
                m.EndpointsModified,
                m.EndpointsRemoved,
                m.SchemasAdded,
                m.SchemasModified,
                m.SchemasRemoved,
                m.ConflictCount
            })
            .ToListAsync(ct);

        // Creators are resolved with one call for the whole list instead of one lookup per merge
        // request.
        var creatorPublicIds = await UserPublicIdLookup.ResolveUsersAsync(
            _identityModule, mergeRequests.Select(m => m.CreatedBy), ct);

        // The status enum name is converted to camelCase, so a member named InReview becomes
        // "inReview".
        var data = mergeRequests.Select(m => new MergeRequestDto(
            m.PublicId,
            m.Title,
            m.Description,
            JsonNamingPolicy.CamelCase.ConvertName(m.Status.ToString()),
            m.BranchPublicId,
            m.BranchName,
            m.CreatedAt,
            UserPublicIdLookup.PublicIdOrNull(creatorPublicIds, m.CreatedBy),
            m.HasBreakingChanges,
            m.RequiresExplicitApproval,
            m.ReviewerCount,
            m.ApprovedCount,
            m.EndpointsAdded,
            m.EndpointsModified,
            m.EndpointsRemoved,
            m.SchemasAdded,
            m.SchemasModified,
            m.SchemasRemoved,
            m.ConflictCount
        )).ToList();

        // No paging is applied, so the total is simply the number of returned items.
        return new MergeRequestListDto(data, data.Count);
    }
}
