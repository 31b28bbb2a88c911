/*
 * Creates a merge request for a spec branch and returns it as a DTO. It looks up the project in
 * the Projects database, scoped to the organization, and then looks up the spec and branch in the
 * API design database, each scoped to its parent. It checks that the branch is active, that
 * reviewers were given and that no open merge request exists. It then saves the merge request and
 * its reviewers in one transaction. After commit it publishes a lifecycle event and notifies
 * reviewers, logging any failure there without failing the command.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateMergeRequestCommandHandler : ICommandHandler<CreateMergeRequestCommand, MergeRequestDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IIdentityModule _identityModule;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ISender _sender;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateMergeRequestCommandHandler> _logger;


    public CreateMergeRequestCommandHandler(
    ApiDesignDbContext dbContext,
     ProjectsDbContext projectsDbContext,
      IPublisher publisher, 
      ISender sender,
    ICurrentUserService currentUser,
    ILogger<CreateMergeRequestCommandHandler> logger,
     IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _identityModule = identityModule;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _sender = sender;
        _currentUser = currentUser;
        _logger = logger;
    }
    public async Task<MergeRequestDto> Handle(CreateMergeRequestCommand command, CancellationToken ct)
    {
         // Look up project by public ID
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == command.ProjectPublicId && p.OrganizationId == command.OrganizationId && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Look up spec by public ID
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == command.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Look up branch by public ID
        var branch = await _dbContext.SpecBranches
            .FirstOrDefaultAsync(b => b.PublicId == command.BranchPublicId && !b.IsDeleted
                && _dbContext.SpecVersions.Any(v => v.Id == b.SpecVersionId && v.ApiSpecificationId == spec.Id), ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // This runs before the reviewer check, so an inactive branch reports a conflict even when
        // the reviewer list is empty.
        if (branch.Status != BranchStatus.Active)
            throw new ConflictException("Only active branches can have merge requests.", "BRANCH_NOT_ACTIVE");

        // The raw list is counted here, so [a, a] passes and later collapses to a single reviewer.
        if (command.ReviewerUserIds.Count == 0)
            throw new ValidationException("At least one reviewer is required.", "REVIEWERS_REQUIRED");

        // Check for existing open MR on this branch
        var existingMr = await _dbContext.MergeRequests
            .AnyAsync(mr => mr.SourceBranchId == branch.Id
                && mr.Status != MergeRequestStatus.Closed
                && mr.Status != MergeRequestStatus.Merged
                && !mr.IsDeleted, ct);

        // Any status other than Closed or Merged counts as open, so one such merge request blocks
        // a new one on the same source branch.
        if (existingMr)
            throw new ConflictException("An open merge request already exists for this branch.", "MR_ALREADY_EXISTS");

        // The merge request records the branch's current SpecVersionId, pinning it to the version
        // the branch was made from.
        var mr = MergeRequest.Create(command.Title, branch.Id, branch.SpecVersionId, command.Description);
        mr.SetCreated(command.CreatorUserId);

        // The execution strategy wraps the whole transaction, so a retry re-runs both saves and
        // the commit together instead of resuming halfway.
        var strategy = _dbContext.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(ct);
            _dbContext.MergeRequests.Add(mr);
            // This first save is needed so the database assigns mr.Id before reviewer rows
            // reference it.
            await _dbContext.SaveChangesAsync(ct);

            // Distinct gives each reviewer exactly one row even if the command lists them more
            // than once.
            foreach (var reviewerId in command.ReviewerUserIds.Distinct())
            {
                var reviewer = MergeRequestReviewer.Create(mr.Id, reviewerId);
                _dbContext.MergeRequestReviewers.Add(reviewer);
            }

            await _dbContext.SaveChangesAsync(ct);
            // If the reviewer save throws, the transaction is disposed without commit and the
            // merge request insert rolls back with it.
            await tx.CommitAsync(ct);
        });

        // Dispatch runs only after commit and outside the transaction, so an event or notification
        // failure cannot undo the saved merge request.
        try
        {
            // The name shown in the event and notification text falls back from name to email to
            // the literal "Unknown".
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
                await _publisher.Publish(
                    ApiDesignLifecycleEvent.MergeRequestCreated(
                        command.OrganizationId,
                        project.Id,
                        command.CreatorUserId,
                        actorName,
                        spec.PublicId,
                        spec.Name,
                        MergeRequestEventContextBuilder.Build(mr, branch.Name)),
                    ct);

            // The link is relative and carries the spec public ID as a query parameter alongside
            // the merge request ID.
            var link = $"/api-design/merge-requests/{mr.PublicId}?spec={spec.PublicId}";
            foreach (var reviewerId in command.ReviewerUserIds.Distinct())
            {
                // A creator who lists themselves as a reviewer keeps their reviewer row but gets
                // no notification.
                if (reviewerId == command.CreatorUserId) continue;
                    await _sender.Send(
                        new CreateNotificationCommand(
                            reviewerId,
                            command.OrganizationId,
                            "merge_request.review_requested",
                            $"Review requested: {mr.Title}",
                            $"{actorName} requested your review on merge request \"{mr.Title}\" (branch \"{branch.Name}\").",
                            link,
                            project.Id,
                            project.Name),
                        ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to dispatch events/notifications for created merge request {MergeRequestPublicId}", mr.PublicId);
            // Don't fail the command if dispatch fails
        }

        // This turns the internal CreatedBy ID, set by SetCreated above, into a public user ID, or
        // null if it cannot be resolved.
        var userMap = await UserPublicIdLookup.ResolveUsersAsync(_identityModule, [mr.CreatedBy], ct);

        // The status enum name is camel-cased, so a name like FooBar is returned as fooBar. The
        // reviewer count uses distinct IDs, so [a, a, b] gives 2.
        return new MergeRequestDto(
            mr.PublicId, mr.Title, mr.Description,
            JsonNamingPolicy.CamelCase.ConvertName(mr.Status.ToString()),
            branch.PublicId, branch.Name, mr.CreatedAt,
            UserPublicIdLookup.PublicIdOrNull(userMap, mr.CreatedBy),
            mr.HasBreakingChanges, mr.RequiresExplicitApproval,
            command.ReviewerUserIds.Distinct().Count(), 0,
            mr.EndpointsAdded, mr.EndpointsModified, mr.EndpointsRemoved,
            mr.SchemasAdded, mr.SchemasModified, mr.SchemasRemoved, mr.ConflictCount);
    }
}
