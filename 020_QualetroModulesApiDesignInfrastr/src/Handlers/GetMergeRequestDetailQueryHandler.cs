/*
 * Loads one merge request for a detail view and maps it to a DTO. The lookups run in order: first
 * the project within the caller's organization, then the specification inside that project, then
 * the merge request whose target spec version belongs to that specification. Any lookup that finds
 * nothing throws NotFoundException with its own code. All user ids the response needs are resolved
 * in one UserPublicIdLookup call, and the reviewer, comment and author mapping all share that
 * result. Every read uses AsNoTracking, and nothing is written.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergeRequestDetail;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

public class GetMergeRequestDetailQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IIdentityModule identityModule) : IQueryHandler<GetMergeRequestDetailQuery, MergeRequestDetailDto>
{
    public async Task<MergeRequestDetailDto> Handle(GetMergeRequestDetailQuery query, CancellationToken ct)
    {
        // Filtering on OrganizationId as well as the public id means a project from another
        // organization is reported as not found.
        var project = await projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == query.ProjectPublicId && p.OrganizationId == query.OrganizationId && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == query.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // The filtered Include loads only non-deleted comments, so deleted comments reach neither
        // the reply nor the parent-id map below.
        var mr = await dbContext.MergeRequests.AsNoTracking()
            .Include(m => m.SourceBranch)
            .Include(m => m.Reviewers)
            .Include(m => m.Comments.Where(c => !c.IsDeleted))
            .FirstOrDefaultAsync(m => m.PublicId == query.MergeRequestPublicId
                && !m.IsDeleted
                && dbContext.SpecVersions.Any(v => v.Id == m.TargetSpecVersionId
                    && v.ApiSpecificationId == spec.Id),
                ct)
            ?? throw new NotFoundException("Merge request not found.", "MR_NOT_FOUND");

        // The cast to long? gives all four id sources one element type, so they go to a single
        // lookup call. query.UserId is included so the caller's own public id can be returned at
        // the end.
        var userIds = mr.Reviewers.Select(r => (long?)r.UserId)
            .Concat(mr.Comments.Select(c => (long?)c.CreatedBy))
            .Append(mr.CreatedBy)
            .Append(query.UserId);
        var users = await UserPublicIdLookup.ResolveUsersAsync(identityModule, userIds, ct);

        var reviewers = mr.Reviewers
            .Select(r => new MergeRequestReviewerDto(
                r.PublicId,
                UserPublicIdLookup.PublicIdOrNull(users, r.UserId),
                UserPublicIdLookup.NameOrNull(users, r.UserId),
                JsonNamingPolicy.CamelCase.ConvertName(r.ReviewStatus.ToString()),
                r.ReviewedAt,
                r.ReviewComment))
            .ToList();

        var commentIdMap = mr.Comments.ToDictionary(c => c.Id, c => c.PublicId);

        var comments = mr.Comments
            .OrderBy(c => c.CreatedAt)
            .Select(c =>
            {
                // Parent ids are looked up only among the loaded, non-deleted comments. A reply
                // whose parent was deleted therefore gets a null parent, the same as a top-level
                // comment.
                var parentPublicId = c.ParentCommentId.HasValue && commentIdMap.TryGetValue(c.ParentCommentId.Value, out var parentId)
                    ? (Guid?)parentId
                    : null;
                return new MergeRequestCommentDto(
                    c.PublicId,
                    c.Content,
                    c.CreatedAt,
                    UserPublicIdLookup.PublicIdOrNull(users, c.CreatedBy),
                    c.EntityType,
                    c.EntityPublicId,
                    c.Field,
                    parentPublicId);
            })
            .ToList();

        return new MergeRequestDetailDto(
            mr.PublicId,
            mr.Title,
            mr.Description,
            JsonNamingPolicy.CamelCase.ConvertName(mr.Status.ToString()),
            mr.SourceBranch.PublicId,
            mr.SourceBranch.Name,
            mr.CreatedAt,
            UserPublicIdLookup.PublicIdOrNull(users, mr.CreatedBy),
            mr.HasBreakingChanges,
            mr.RequiresExplicitApproval,
            mr.EndpointsAdded,
            mr.EndpointsModified,
            mr.EndpointsRemoved,
            mr.SchemasAdded,
            mr.SchemasModified,
            mr.SchemasRemoved,
            mr.ConflictCount,
            reviewers,
            comments,
            UserPublicIdLookup.PublicIdOrNull(users, query.UserId));
    }
}
