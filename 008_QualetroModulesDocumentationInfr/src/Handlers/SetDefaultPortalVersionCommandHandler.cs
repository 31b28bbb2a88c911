/*
 * Makes one deployed version of a documentation portal the default, then republishes the
 * root-level portal artifacts to match. Handle resolves the project, portal, version and that
 * version's deployment, and returns early if the deployment is already the default. Otherwise it
 * moves the default flag from the current holder to the target and saves. It then calls
 * UpdateVersionArtifactsAsync, which rebuilds the versions manifest, root entry page and SEO files
 * from the deployments and queues a root refresh job.
 */
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Application.Commands.SetDefaultPortalVersion;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SetDefaultPortalVersionCommandHandler : ICommandHandler<SetDefaultPortalVersionCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;
    private readonly IBackgroundJobClient _jobClient;
    private readonly ILogger<SetDefaultPortalVersionCommandHandler> _logger;

    public SetDefaultPortalVersionCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService,
        IBackgroundJobClient jobClient,
        ILogger<SetDefaultPortalVersionCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
        _jobClient = jobClient;
        _logger = logger;
    }

    public async Task Handle(SetDefaultPortalVersionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var doc = await _dbContext.DocVersions
            .Where(v => v.PublicId == request.DocVersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation version not found.", "DOC_VERSION_NOT_FOUND");

        var targetDeployment = await _dbContext.PortalDeployments
            .FirstOrDefaultAsync(d =>
                    d.DocumentationId == documentation.Id &&
                    d.DocVersionId == doc.Id,
                cancellationToken)
            ?? throw new NotFoundException("This version is not deployed.", "DEPLOYMENT_NOT_FOUND");

        // Returning here skips both the save and the artifact uploads, so repeating the request
        // does no further work.
        if (targetDeployment.IsDefault)
            return;

        var currentDefault = await _dbContext.PortalDeployments
            .FirstOrDefaultAsync(d => d.DocumentationId == documentation.Id && d.IsDefault, cancellationToken);
        // Clearing the old flag before setting the new one leaves the portal with a single
        // default; when no deployment is currently default, the null-conditional skips this step.
        currentDefault?.ClearDefault();

        targetDeployment.SetAsDefault();
        targetDeployment.SetModified(request.UserId);

        // The flag change is persisted before any blob is written, so a failed save leaves the
        // published artifacts unchanged.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await UpdateVersionArtifactsAsync(documentation, cancellationToken);

        _logger.LogInformation(
            "Set v{VersionNumber} as default portal version for documentation {DocId}",
            targetDeployment.VersionNumber,
            documentation.PublicId);
    }

    private async Task UpdateVersionArtifactsAsync(
        Domain.Entities.Documentation documentation,
        CancellationToken ct)
    {
        // Every deployment of the portal is loaded, highest version number first, and that order
        // is what VersionManifestBuilder receives.
        var allDeployments = await _dbContext.PortalDeployments
            .Where(d => d.DocumentationId == documentation.Id)
            .OrderByDescending(d => d.VersionNumber)
            .ToListAsync(ct);

        var manifest = VersionManifestBuilder.Build(
            allDeployments,
            documentation.ShowVersionSwitcher,
            documentation.VersionHistoryLimit);

        await _blobStorageService.UploadVersionsManifestAsync(documentation.PublicId, manifest, ct);

        // The list always holds the target deployment, so First never sees an empty list. If no
        // row is flagged default, the descending sort makes the fallback the highest version
        // number.
        var defaultDeployment = allDeployments.FirstOrDefault(d => d.IsDefault) ?? allDeployments.First();
        // The build manifest is looked up under a 'v'-prefixed key, such as 'v3' for version 3;
        // when none is found, the root page uses the 'index' slug.
        var buildManifest = await _blobStorageService.GetBuildManifestAsync(
            documentation.PublicId,
            $"v{defaultDeployment.VersionNumber}",
            ct);

        await _blobStorageService.UploadRootEntryPageAsync(
            documentation.PublicId,
            defaultDeployment.VersionNumber,
            documentation.SiteTitle ?? "API Documentation",
            buildManifest?.EntrySlug ?? "index",
            ct);

        await _blobStorageService.UploadRootSeoFilesAsync(documentation.PublicId, defaultDeployment.VersionNumber, ct);

        // CancellationToken.None is passed so the queued job is not tied to this request's token.
        _jobClient.Enqueue<PortalRootRefreshJob>(job => job.ExecuteAsync(documentation.Id, CancellationToken.None));
    }
}
