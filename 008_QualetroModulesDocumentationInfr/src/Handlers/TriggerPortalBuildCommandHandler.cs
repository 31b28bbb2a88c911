/*
 * Queues a documentation portal build for one published, public version of a documentation that
 * has the portal enabled. Handle checks the project, documentation and version in turn, then looks
 * at that documentation's Queued or Building builds: a recent one stops the request with a
 * conflict, while older ones are marked failed. The new build record and those failures are saved
 * together before the Hangfire job is enqueued with the new build's Id.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Application.Commands.TriggerPortalBuild;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Enums;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class TriggerPortalBuildCommandHandler : ICommandHandler<TriggerPortalBuildCommand, TriggerPortalBuildResult>
{
    // Active-build guard window. A build still Pending or Building 20+ minutes after creation
    // is treated as stale and is superseded rather than blocking the new trigger with 409 forever.
    private static readonly TimeSpan StaleBuildWindow = TimeSpan.FromMinutes(20);

    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBackgroundJobClient _jobClient;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<TriggerPortalBuildCommandHandler> _logger;

    public TriggerPortalBuildCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBackgroundJobClient jobClient,
        ICurrentUserService currentUser,
        ILogger<TriggerPortalBuildCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _jobClient = jobClient;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<TriggerPortalBuildResult> Handle(TriggerPortalBuildCommand request, CancellationToken cancellationToken)
    {
        // Only the internal Id is loaded, and soft-deleted projects are treated as missing.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (project is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The documentation is matched by both its public id and the project's Id, so a
        // documentation belonging to another project gives the same not-found error.
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == project.Id && !d.IsDeleted, cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        if (!documentation.PortalEnabled)
            throw ValidationException.ForProperty("PortalEnabled", "Portal is not enabled for this documentation. Enable the portal in settings first.");

        // The version must belong to this documentation; the published and public checks follow
        // only once it is found.
        var version = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.DocVersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted, cancellationToken);

        if (version is null)
            throw new NotFoundException("Documentation version not found.", "DOC_VERSION_NOT_FOUND");

        if (version.Status != DocVersionStatus.Published)
            throw ValidationException.ForProperty(nameof(DocVersion.Status), "Only published documentation versions can be built for the portal.");

        if (version.Visibility != DocVisibility.Public)
            throw ValidationException.ForProperty(nameof(DocVersion.Visibility), "Only public documentation versions can be deployed to the portal. Set the version visibility to Public first.");

        var activeBuild = await _dbContext.PortalBuilds
            .Where(b => b.DocumentationId == documentation.Id &&
                       (b.Status == PortalBuildStatus.Queued || b.Status == PortalBuildStatus.Building))
            .ToListAsync(cancellationToken);

        // For example, if it is now 12:30 the cutoff is 12:10, so a build created at 12:15 blocks
        // the request and one created at 12:05 is failed below.
        var staleCutoff = DateTime.UtcNow - StaleBuildWindow;
        // The conflict is thrown before any stale build is changed, so a blocked request leaves
        // every build record as it was.
        if (activeBuild.Any(b => b.CreatedAt > staleCutoff))
            throw new ConflictException("A build is already in progress for this documentation. Please wait for it to complete.", "BUILD_IN_PROGRESS");

        // Only builds older than the window reach this loop, since a single recent one would
        // already have thrown.
        foreach (var stale in activeBuild)
        {
            // Fail it ourselves so its record doesn't stay active beside the new build.
            stale.FailAsStale("Build was orphaned (the app instance recycled during the build job) and was marked as failed by a subsequent build trigger.");
            stale.SetModified(request.TriggeredByUserId);
            _logger.LogWarning("Portal build {BuildId} was stale (created {CreatedAt:u}, still active) — marked Failed",
                stale.PublicId, stale.CreatedAt);
        }

        var build = PortalBuild.Create(documentation.Id, version.Id);
        build.SetCreated(request.TriggeredByUserId);

        _dbContext.PortalBuilds.Add(build);
        // This one save stores the stale failures together with the new build, and it must finish
        // before enqueueing so the job receives a real build Id.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The user's name is preferred, then the email, then the fixed text "System".
        var actorName = _currentUser.Name ?? _currentUser.Email ?? "System";
        // The request's cancellation token is not passed on, so cancelling the HTTP request does
        // not reach the background job.
        _jobClient.Enqueue<PortalBuildJob>(job =>
            job.ExecuteAsync(build.Id, request.TriggeredByUserId, actorName, CancellationToken.None));

        _logger.LogInformation(
            "Portal build {BuildId} queued for documentation {DocId}, version {VersionId}",
            build.PublicId, documentation.PublicId, version.PublicId);

        // The result holds the new build's public id and its initial status in lowercase, and the
        // three numeric fields are set to zero.
        return new TriggerPortalBuildResult(
            build.PublicId,
            build.Status.ToString().ToLowerInvariant(),
            0,
            0L,
            0L);
    }
}
