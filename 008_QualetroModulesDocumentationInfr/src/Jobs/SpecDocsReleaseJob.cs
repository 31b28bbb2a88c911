/*
 * Publishes documentation for a spec in the background. It first reads the project's public id
 * from the projects database, excluding soft-deleted rows, and stops with a warning when no row
 * matches. Otherwise it passes that public id, along with the caller's ids, to the release
 * service. It then logs the result: version, visibility and build outcome when the release was
 * published, or the skip reason when it was not.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that releases documentation for a spec once it has been published.
/// Resolves the project's public id, skips the release when the project no longer exists,
/// and otherwise delegates to <see cref="IDocReleaseService"/>, logging whether the
/// release was published or stopped short.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class SpecDocsReleaseJob
{
    private readonly IDocReleaseService _docRelease;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<SpecDocsReleaseJob> _logger;

    public SpecDocsReleaseJob(
        IDocReleaseService docRelease,
        ProjectsDbContext projectsDbContext,
        ILogger<SpecDocsReleaseJob> logger)
    {
        _docRelease = docRelease;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task ExecuteAsync(
        long organizationId,
        long projectId,
        Guid specPublicId,
        long actorUserId,
        CancellationToken cancellationToken)
    {
        // The query is read-only, so it is not tracked. Casting to Guid? makes a missing row come
        // back as null rather than Guid.Empty, which the check below relies on.
        var projectPublicId = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == projectId && !p.IsDeleted)
            .Select(p => (Guid?)p.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // Both a missing project and a soft-deleted one end up here.
        if (!projectPublicId.HasValue)
        {
            _logger.LogWarning(
                "Project {ProjectId} not found, skipping documentation release for spec {SpecPublicId}",
                projectId,
                specPublicId);
            // Returning without throwing ends the job normally, so Hangfire does not retry it.
            return;
        }

        var result = await _docRelease.ReleaseAsync(
            organizationId,
            projectId,
            projectPublicId.Value,
            specPublicId,
            actorUserId,
            cancellationToken);

        // Only one branch logs: a published result reports version details, and any other result
        // reports SkippedReason.
        if (result.Published)
        {
            _logger.LogInformation(
                "Documentation released for spec {SpecPublicId}: v{Version} ({Visibility}), build {Build}",
                specPublicId,
                result.DocVersionNumber,
                result.Visibility,
                result.BuildOutcome);
        }
        else
        {
            _logger.LogInformation(
                "Documentation release for spec {SpecPublicId} stopped short of publishing: {Reason}",
                specPublicId,
                result.SkippedReason);
        }
    }
}
