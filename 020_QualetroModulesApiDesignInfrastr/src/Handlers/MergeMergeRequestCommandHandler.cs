/*
 * Merges an approved merge request for an API specification. The project is resolved first, then
 * the specification within that project, then the merge request whose target spec version belongs
 * to that specification, so each lookup is scoped by the one before it. After the status and merge
 * policy checks pass, the branch merge itself is delegated through MediatR as a
 * MergeBranchCommand. Only then is the request marked merged and saved. Lifecycle events and
 * watcher notifications follow, and their failures are logged without undoing the merge.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.MergeBranch;
using Qualetro.Modules.ApiDesign.Application.Commands.MergeMergeRequest;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.MergeEngine;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class MergeMergeRequestCommandHandler : ICommandHandler<MergeMergeRequestCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMediator _mediator;
    private readonly MergePolicyEvaluator _policyEvaluator;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<MergeMergeRequestCommandHandler> _logger;

    public MergeMergeRequestCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMediator mediator,
        MergePolicyEvaluator policyEvaluator,
        ICurrentUserService currentUser,
        ILogger<MergeMergeRequestCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _mediator = mediator;
        _policyEvaluator = policyEvaluator;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(MergeMergeRequestCommand command, CancellationToken ct)
    {
        // Filtering on OrganizationId means a project public id from another organization fails
        // with the same not-found error as a missing one.
        var project = await _projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == command.ProjectPublicId
                     && p.OrganizationId == command.OrganizationId
                     && !p.IsDeleted,
                ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.PublicId == command.SpecPublicId
                    && s.ProjectId == project.Id
                    && !s.IsDeleted,
                ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // This query tracks the entity, unlike the read-only lookups, because MarkAsMerged later
        // changes it and SaveChangesAsync persists that change. SourceBranch and Reviewers are
        // loaded because the policy check, the merge command and the notifications all read them.
        // The SpecVersions subquery ties the request to this specification, so a request aimed at
        // another specification's version is reported as not found.
        var mergeRequest = await _dbContext.MergeRequests
            .Include(m => m.SourceBranch)
            .Include(m => m.Reviewers)
            .FirstOrDefaultAsync(
                m => m.PublicId == command.MergeRequestPublicId
                    && !m.IsDeleted
                    && _dbContext.SpecVersions.Any(v => v.Id == m.TargetSpecVersionId && v.ApiSpecificationId == spec.Id),
                ct)
            ?? throw new NotFoundException("Merge request not found.", "MR_NOT_FOUND");

        // Any status other than Approved is rejected, so calling this again on an already merged
        // request ends here with a conflict.
        if (mergeRequest.Status != MergeRequestStatus.Approved)
            throw new ConflictException("Only approved merge requests can be merged.", "MR_NOT_APPROVED");

        // A specification with no stored policy row is evaluated against MergePolicy.Default.
        var policy = await _dbContext.MergePolicies.AsNoTracking()
            .FirstOrDefaultAsync(p => p.ApiSpecificationId == spec.Id, ct)
            ?? MergePolicy.Default;

        // All violations are joined with single spaces into one conflict message.
        var validation = _policyEvaluator.Evaluate(policy, mergeRequest, mergeRequest.Reviewers, null);
        if (!validation.IsValid)
            throw new ConflictException(string.Join(" ", validation.Violations), "MERGE_POLICY_VIOLATION");

        var mergeCommand = new MergeBranchCommand(
            command.OrganizationId,
            command.ProjectPublicId,
            command.SpecPublicId,
            mergeRequest.SourceBranch.PublicId,
            command.UserId);

        // The branch merge runs before the request is marked merged. If the merge throws, the
        // request keeps its Approved status, because nothing has been saved yet.
        await _mediator.Send(mergeCommand, ct);

        mergeRequest.MarkAsMerged();
        await _dbContext.SaveChangesAsync(ct);

        // Dispatch lifecycle events/notifications after the merge, using the captured merge
        // request entity (still in memory even though it was marked as merged). Failures here
        // must not fail the merge operation itself.
        try
        {
            // The actor label is the name if present, otherwise the email, otherwise "Unknown".
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _mediator.Publish(
                ApiDesignLifecycleEvent.MergeRequestMerged(
                    command.OrganizationId,
                    project.Id,
                    command.UserId,
                    actorName,
                    spec.PublicId,
                    spec.Name,
                    MergeRequestEventContextBuilder.Build(mergeRequest, mergeRequest.SourceBranch.Name)),
                ct);

            // Creator + reviewers are all watchers.
            var watcherIds = mergeRequest.Reviewers
                .Select(r => r.UserId)
                .Concat(mergeRequest.CreatedBy.HasValue ? [mergeRequest.CreatedBy.Value] : Array.Empty<long>())
                .Distinct()
                .Where(id => id != command.UserId);

            // With reviewers 5 and 7, creator 5 and acting user 7, Distinct leaves 5 and 7 and the
            // filter removes 7, so only user 5 is notified. The query runs lazily as this loop
            // enumerates it, and notifications are sent one at a time.
            foreach (var watcherId in watcherIds)
            {
                await _mediator.Send(
                    new CreateNotificationCommand(
                        watcherId,
                        command.OrganizationId,
                        "merge_request.merged",
                        $"Merge request merged: {mergeRequest.Title}",
                        $"{actorName} merged \"{mergeRequest.Title}\" (branch \"{mergeRequest.SourceBranch.Name}\") into the main draft.",
                        $"/api-design/merge-requests/{mergeRequest.PublicId}?spec={spec.PublicId}",
                        project.Id,
                        project.Name,
                        null),
                    ct);
            }
        }
        catch (Exception ex)
        {
            // The catch covers every exception type, including cancellation while events are
            // dispatched, so the handler still completes normally after the merge has been saved.
            _logger.LogError(
                ex,
                "Failed to dispatch events/notifications for merged merge request {MergeRequestPublicId}",
                mergeRequest.PublicId);
        }
    }
}
