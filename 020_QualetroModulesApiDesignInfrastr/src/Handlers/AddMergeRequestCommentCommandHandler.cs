/*
 * Adds a comment to a merge request and returns it as a DTO carrying the author's public id.
 * Before writing, it checks a chain of ownership. The project must belong to the command's
 * organization, the specification to that project, the merge request to that specification, and
 * any parent comment to that merge request. A link that is missing or soft-deleted stops the chain
 * with a NotFoundException carrying its own error code. The comment is saved before its author is
 * looked up.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.AddMergeRequestComment;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class AddMergeRequestCommentCommandHandler : ICommandHandler<AddMergeRequestCommentCommand, MergeRequestCommentDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IIdentityModule _identityModule;
    private readonly ProjectsDbContext _projectsDbContext;

    public AddMergeRequestCommentCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _identityModule = identityModule;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MergeRequestCommentDto> Handle(AddMergeRequestCommentCommand command, CancellationToken ct)
    {
        // Projects come from a separate ProjectsDbContext. Filtering by OrganizationId means a
        // project public id from another organization is reported as not found.
        var project = await _projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == command.ProjectPublicId
                && p.OrganizationId == command.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == command.SpecPublicId
                && s.ProjectId == project.Id
                && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // A merge request has no direct specification column, so it matches only if a SpecVersions
        // row with its target version id belongs to the spec found above.
        var mr = await _dbContext.MergeRequests
            .Where(m => m.PublicId == command.MergeRequestPublicId
                && !m.IsDeleted
                && _dbContext.SpecVersions.Any(v =>
                    v.Id == m.TargetSpecVersionId &&
                    v.ApiSpecificationId == spec.Id))
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Merge request not found.", "MR_NOT_FOUND");

        long? parentCommentId = null;
        if (command.ParentCommentPublicId.HasValue)
        {
            // Requiring the same MergeRequestId stops a reply from attaching to a comment on a
            // different merge request.
            var parent = await _dbContext.MergeRequestComments
                .FirstOrDefaultAsync(c => c.PublicId == command.ParentCommentPublicId.Value
                    && !c.IsDeleted
                    && c.MergeRequestId == mr.Id, ct)
                ?? throw new NotFoundException("Parent comment not found.", "PARENT_COMMENT_NOT_FOUND");
            parentCommentId = parent.Id;
        }

        // A comment is inline only when both EntityType and EntityPublicId are set. If only one is
        // set, a plain comment is created and Field is ignored.
        var comment = command.EntityType is not null && command.EntityPublicId is not null
            ? MergeRequestComment.CreateInline(mr.Id, command.Content, command.EntityType, command.EntityPublicId.Value, command.Field, parentCommentId)
            : MergeRequestComment.Create(mr.Id, command.Content, parentCommentId);

        // The creator must be set before SaveChangesAsync so that CreatedBy is persisted and can
        // be read back for the user lookup below.
        comment.SetCreated(command.UserId);
        _dbContext.MergeRequestComments.Add(comment);
        await _dbContext.SaveChangesAsync(ct);

        // If the author cannot be resolved, PublicIdOrNull leaves the DTO's user field null.
        var usersByPublicId = await UserPublicIdLookup.ResolveUsersAsync(_identityModule, [comment.CreatedBy], ct);
        return new MergeRequestCommentDto(
            comment.PublicId, comment.Content, comment.CreatedAt,
            UserPublicIdLookup.PublicIdOrNull(usersByPublicId, comment.CreatedBy),
            comment.EntityType, comment.EntityPublicId, comment.Field,
            command.ParentCommentPublicId);
    }
}
