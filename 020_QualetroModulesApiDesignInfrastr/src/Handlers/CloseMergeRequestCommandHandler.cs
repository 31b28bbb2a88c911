/*
 * Closes a merge request on an API specification, then saves the change and announces it. The
 * project is found by organization, and the specification by that project, with each lookup
 * narrowing the next. A missing or soft-deleted record at any step ends the command with a
 * not-found error. The merge request is loaded with tracking so that the state change made by
 * Close is written by SaveChangesAsync. The lifecycle event is published only after that save
 * succeeds.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CloseMergeRequest;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CloseMergeRequestCommandHandler : ICommandHandler<CloseMergeRequestCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CloseMergeRequestCommandHandler> _logger;

    public CloseMergeRequestCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<CloseMergeRequestCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(CloseMergeRequestCommand command, CancellationToken ct)
    {
        // Read without tracking because the project is only used for its internal Id to scope
        // later queries; matching OrganizationId stops a public id from another organization from
        // resolving.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == command.ProjectPublicId
                && p.OrganizationId == command.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == command.SpecPublicId
                && s.ProjectId == project.Id
                && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Tracked, unlike the earlier reads, so Close is persisted; the Any subquery accepts the
        // merge request only when its target version belongs to this specification, and
        // SourceBranch is included because the event context needs its name.
        var mr = await _dbContext.MergeRequests
            .Include(m => m.SourceBranch)
            .FirstOrDefaultAsync(m => m.PublicId == command.MergeRequestPublicId
                && !m.IsDeleted
                && _dbContext.SpecVersions.Any(v =>
                    v.Id == m.TargetSpecVersionId
                    && v.ApiSpecificationId == spec.Id), ct);

        if (mr is null) throw new NotFoundException("Merge request not found.", "MR_NOT_FOUND");

        // Merged requests are rejected with a conflict error; every other status goes on to Close.
        if (mr.Status == MergeRequestStatus.Merged)
            throw new ConflictException("Cannot close a merged merge request.", "MR_ALREADY_MERGED");

        mr.Close();

        await _dbContext.SaveChangesAsync(ct);

        // Publish failures are logged and swallowed, so the close stays committed and the caller
        // sees success even when no event goes out.
        try
        {
            // Uses the display name first, then the email, then a literal fallback.
            var triggeredBy = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(ApiDesignLifecycleEvent.MergeRequestClosed(
                command.OrganizationId, project.Id, command.UserId, triggeredBy,
                spec.PublicId, spec.Name,
                MergeRequestEventContextBuilder.Build(mr, mr.SourceBranch.Name)), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish merge_request.closed event for merge request {MergeRequestPublicId}", mr.PublicId);
        }
    }
}
