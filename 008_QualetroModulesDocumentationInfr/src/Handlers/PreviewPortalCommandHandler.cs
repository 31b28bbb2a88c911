/*
 * Turns a preview request into a queued background render. It resolves the project, finds the
 * documentation in that project, and checks that the portal is enabled. It then finds the version
 * within that documentation and refuses if another preview for the same documentation is still
 * queued or rendering and was created recently. Finally it saves a new preview row and enqueues a
 * Hangfire job for it. The caller gets back the preview's public id and lower-cased status, to
 * poll with.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Application.Commands.PreviewPortal;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="PreviewPortalCommand"/> — enqueues a portal preview Hangfire job.
/// Returns the preview ID for polling. Prevents concurrent previews per documentation.
/// </summary>
public class PreviewPortalCommandHandler : ICommandHandler<PreviewPortalCommand, PreviewPortalResult>
{
    private readonly DocumentationDbContext _dbContext;
    /// <summary>
    /// Used only to translate the project's public id into the internal id that documentation rows
    /// are scoped by.
    /// </summary>
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;
    private readonly IBackgroundJobClient _jobClient;
    private readonly ILogger<PreviewPortalCommandHandler> _logger;

    /// <summary>
    /// Only count non-terminal previews as "in-progress" if they started within this window.
    /// Previews older than this are considered stale and will not block.
    /// </summary>
    private static readonly TimeSpan ActivePreviewWindow = TimeSpan.FromMinutes(15);

    public PreviewPortalCommandHandler(
        DocumentationDbContext dbContext,
        Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext,
        IBackgroundJobClient jobClient,
        ILogger<PreviewPortalCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _jobClient = jobClient;
        _logger = logger;
    }

    public async Task<PreviewPortalResult> Handle(PreviewPortalCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        // Matching on ProjectId as well as PublicId means documentation from another project gives
        // the same not-found error as a missing one. Soft-deleted rows are skipped.
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId
                && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Checked before the version lookup, so a disabled portal is reported even when the
        // version id is also wrong.
        if (!documentation.PortalEnabled)
        {
            throw ValidationException.ForProperty("PortalEnabled",
                "Portal is not enabled for this documentation. Enable the portal in settings first.");
        }

        // The version must belong to this documentation, so a version id taken from other
        // documentation is reported as not found.
        var docVersion = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.DocVersionPublicId
                && v.DocumentationId == documentation.Id
                && !v.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation version not found.", "DOC_VERSION_NOT_FOUND");

        var activeCutoff = DateTime.UtcNow - ActivePreviewWindow;
        // Previews in any status other than Queued or Rendering never block, whatever their age.
        // The check is per documentation, not per version, so one active preview blocks every
        // version.
        var hasActivePreview = await _dbContext.PortalPreviews
            .AnyAsync(p => p.DocumentationId == documentation.Id
                && (p.Status == PortalPreviewStatus.Queued || p.Status == PortalPreviewStatus.Rendering)
                && p.CreatedAt > activeCutoff, cancellationToken);

        if (hasActivePreview)
            throw new ConflictException(
                "A preview is already being generated for this documentation. Please wait for it to complete.",
                "PREVIEW_IN_PROGRESS");

        var preview = PortalPreview.Create(documentation.Id, docVersion.Id);
        preview.SetCreated(request.TriggeredByUserId);
        _dbContext.PortalPreviews.Add(preview);
        // The row is saved before the job is enqueued because the job receives only preview.Id. A
        // worker could start the job immediately, so the row has to exist in the database first.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Enqueue the actual preview job
        _jobClient.Enqueue<PortalPreviewJob>(job => job.ExecuteAsync(
            preview.Id, request.TriggeredByUserId, CancellationToken.None));

        _logger.LogInformation(
            "Portal preview {PreviewId} queued for documentation {DocId}, version {VersionId}",
            preview.PublicId, documentation.PublicId, docVersion.PublicId);

        // The status enum name is lower-cased, so a status of Queued would be returned as
        // "queued".
        return new PreviewPortalResult(preview.PublicId, preview.Status.ToString().ToLowerInvariant());
    }
}
