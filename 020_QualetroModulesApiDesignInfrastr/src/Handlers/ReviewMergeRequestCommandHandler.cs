/*
 * Records a reviewer's vote on a merge request and marks the request approved once enough
 * reviewers have approved it. Handle looks up the project within the caller's organization, then
 * the specification inside that project, then the merge request whose target spec version belongs
 * to that specification, loading its reviewers and source branch. After the vote it reads the
 * specification's merge policy, or MergePolicy.Default when none is stored, compares the approval
 * count with MinReviewers, and saves. Lifecycle events and an author notification are sent only
 * after the save, inside a try block that logs failures and does not rethrow them.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.ReviewMergeRequest;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.MergeEngine;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ReviewMergeRequestCommandHandler : ICommandHandler<ReviewMergeRequestCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly MergePolicyEvaluator _policyEvaluator;
    private readonly IPublisher _publisher;
    private readonly ISender _sender;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<ReviewMergeRequestCommandHandler> _logger;

    public ReviewMergeRequestCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        MergePolicyEvaluator policyEvaluator,
        IPublisher publisher,
        ISender sender,
        ICurrentUserService currentUser,
        ILogger<ReviewMergeRequestCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _policyEvaluator = policyEvaluator;
        _publisher = publisher;
        _sender = sender;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(ReviewMergeRequestCommand command, CancellationToken ct)
    {
        // Read-only lookup: a project public id from another organization, or a deleted project,
        // gives PROJECT_NOT_FOUND.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.PublicId == command.ProjectPublicId
                && p.OrganizationId == command.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on project.Id keeps a specification id from another project from resolving.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == command.SpecPublicId
                && s.ProjectId == project.Id
                && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Tracked, unlike the earlier lookups, because the reviewer vote and status changes on
        // this entity are saved below. The SpecVersions subquery ties the request to this
        // specification, so a valid merge request id under a different specification gives
        // MR_NOT_FOUND.
        var mr = await _dbContext.MergeRequests
            .Include(m => m.Reviewers)
            .Include(m => m.SourceBranch)
            .Where(m =>
                m.PublicId == command.MergeRequestPublicId
                && !m.IsDeleted
                && _dbContext.SpecVersions.Any(v =>
                    v.Id == m.TargetSpecVersionId && v.ApiSpecificationId == spec.Id))
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Merge request not found.", "MR_NOT_FOUND");

        if (mr.Status is MergeRequestStatus.Merged or MergeRequestStatus.Closed)
            throw new ConflictException("Cannot review a merged or closed merge request.", "MR_NOT_REVIEWABLE");

        // Only users already listed in mr.Reviewers may vote; anyone else gets a conflict error
        // before any change is made.
        var reviewer = mr.Reviewers.FirstOrDefault(r => r.UserId == command.ReviewerUserId)
            ?? throw new ConflictException("You are not assigned as a reviewer for this merge request.", "NOT_A_REVIEWER");

        // Cast vote: approve or request changes
        if (command.Decision == ReviewStatus.Approved)
            reviewer.Approve(command.Comment);
        else if (command.Decision == ReviewStatus.ChangesRequested)
            reviewer.RequestChanges(command.Comment);
        else
            throw new ValidationException("Invalid review decision. Use 'approved' or 'changesRequested'.", "INVALID_DECISION");

        // Runs after every accepted vote, before the threshold check reads mr.Status.
        mr.SubmitForReview();

        // Check if approval threshold is met
        var policy = await _dbContext.MergePolicies
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.ApiSpecificationId == spec.Id, ct)
            ?? MergePolicy.Default;

        // The vote just cast is counted, since reviewer is an element of this same tracked
        // collection. With MinReviewers 2 and one earlier approval, approving now gives 2 and the
        // request is approved.
        var approvedCount = mr.Reviewers.Count(r => r.ReviewStatus == ReviewStatus.Approved);

        var justApproved = false;
        // The status check keeps Approve from running again on an already approved request;
        // justApproved records that this call made the transition, which decides the event sent
        // below.
        if (approvedCount >= policy.MinReviewers && mr.Status != MergeRequestStatus.Approved)
        {
            mr.Approve();
            justApproved = true;
        }

        // Saved before any dispatch, so events and notifications describe persisted state and
        // their failure cannot undo the vote.
        await _dbContext.SaveChangesAsync(ct);

        // Dispatch events + notifications — non-critical, never fails the request
        try
        {
        // Falls back from name to email to a fixed label, so events never carry a null reviewer
        // name.
        var reviewerName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
        var context = MergeRequestEventContextBuilder.Build(mr, mr.SourceBranch.Name);

        // An approval that does not reach the threshold publishes no lifecycle event; the author
        // is still notified below.
        if (justApproved)
        {
            await _publisher.Publish(ApiDesignLifecycleEvent.MergeRequestApproved(
                command.OrganizationId,
                project.Id,
                command.ReviewerUserId,
                reviewerName,
                spec.PublicId,
                spec.Name,
                context), ct);
        }
        else if (command.Decision == ReviewStatus.ChangesRequested)
        {
            await _publisher.Publish(ApiDesignLifecycleEvent.MergeRequestChangesRequested(
                command.OrganizationId,
                project.Id,
                command.ReviewerUserId,
                reviewerName,
                spec.PublicId,
                spec.Name,
                context), ct);
        }

        // Notify the MR author about the review decision
        if (mr.CreatedBy.HasValue && mr.CreatedBy.Value != command.ReviewerUserId)
        {
            // Reached only when the author is known and is not the reviewer. The comment is quoted
            // into the body only when it has non-whitespace text.
            var body = string.IsNullOrWhiteSpace(command.Comment)
                ? $"Merge request \"{mr.Title}\"."
                : $"Merge request \"{mr.Title}\": \"{command.Comment}\"";
            var link = $"/api-design/merge-requests/{mr.PublicId}?spec={spec.PublicId}";

            // Chosen by the vote itself, not by justApproved, so each approval vote notifies the
            // author even below the threshold.
            if (command.Decision == ReviewStatus.Approved)
            {
                await _sender.Send(new CreateNotificationCommand(
                    mr.CreatedBy.Value, command.OrganizationId,
                    "merge_request.approved",
                    $"{reviewerName} approved your merge request",
                    body, link, project.Id, project.Name, null), ct);
            }
            else
            {
                await _sender.Send(new CreateNotificationCommand(
                    mr.CreatedBy.Value, command.OrganizationId,
                    "merge_request.changes_requested",
                    $"{reviewerName} requested changes on your merge request",
                    body, link, project.Id, project.Name, null), ct);
            }
        }
        }
        catch (Exception ex)
        {
            // Logged and swallowed, so the request still succeeds with the vote saved.
            _logger.LogError(ex, "Failed to dispatch events/notifications for review on merge request {MergeRequestPublicId}", mr.PublicId);
        }
    }
}
