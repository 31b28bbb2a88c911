/*
 * Removes one deployed version from a documentation's portal and then repairs the portal root so
 * it still points at a live version. The deployment row is deleted and saved first, then the
 * version's stored files are deleted. If the removed version was the default, the remaining
 * deployment with the highest VersionNumber is promoted. Finally the versions manifest, root entry
 * page and root SEO files are rebuilt from whatever deployments remain. When none remain, nothing
 * is uploaded and only the log entry is written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using Qualetro.Modules.Documentation.Application.Commands.UndeployPortalVersion;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UndeployPortalVersionCommandHandler : ICommandHandler<UndeployPortalVersionCommand>, IRequestHandler<UndeployPortalVersionCommand>
{
    /// <summary>
    /// Two contexts are used: the project is resolved through the projects context, while
    /// everything else is read and written through the documentation context.
    /// </summary>
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;
    private readonly IBackgroundJobClient _jobClient;
    private readonly ILogger<UndeployPortalVersionCommandHandler> _logger;

    public UndeployPortalVersionCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService,
        IBackgroundJobClient jobClient,
        ILogger<UndeployPortalVersionCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
        _jobClient = jobClient;
        _logger = logger;
    }

    /// <summary>
    /// Throws NotFoundException when the documentation or version is missing or soft-deleted, or
    /// when that version has no deployment row.
    /// </summary>
    public async Task Handle(UndeployPortalVersionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var docVersion = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.DocVersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation version not found.", "DOC_VERSION_NOT_FOUND");

        var deployment = await _dbContext.PortalDeployments
            .FirstOrDefaultAsync(d => d.DocumentationId == documentation.Id && d.DocVersionId == docVersion.Id, cancellationToken)
            ?? throw new NotFoundException("This version is not deployed.", "DEPLOYMENT_NOT_FOUND");

        // Both values are captured before the row is removed. For VersionNumber 3 the prefix is
        // "v3", which names the file folder to delete and appears in the log.
        var wasDefault = deployment.IsDefault;
        var versionPrefix = $"v{deployment.VersionNumber}";

        _dbContext.PortalDeployments.Remove(deployment);
        // Saving here matters: the later queries go to the database, so without this save the
        // removed row would still be found and could be promoted back to default.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Files are deleted only after the row removal is committed; if this call throws, the row
        // is already gone.
        await _blobStorageService.DeleteVersionAsync(documentation.PublicId, versionPrefix, cancellationToken);

        if (wasDefault)
        {
            // With remaining versions 1, 2 and 5, version 5 becomes the new default. If nothing
            // remains, no default is set.
            var nextVersion = await _dbContext.PortalDeployments
                .Where(d => d.DocumentationId == documentation.Id)
                .OrderByDescending(d => d.VersionNumber)
                .FirstOrDefaultAsync(cancellationToken);

            if (nextVersion != null)
            {
                nextVersion.SetAsDefault();
                nextVersion.SetModified(request.UserId);
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        var remainingDeployments = await _dbContext.PortalDeployments
            .Where(d => d.DocumentationId == documentation.Id)
            .OrderByDescending(d => d.VersionNumber)
            .ToListAsync(cancellationToken);

        // With an empty list, the manifest and root pages are left as they are.
        if (remainingDeployments.Count > 0)
        {
            var manifest = VersionManifestBuilder.Build(remainingDeployments, documentation.ShowVersionSwitcher, documentation.VersionHistoryLimit);
            await _blobStorageService.UploadVersionsManifestAsync(documentation.PublicId, manifest, cancellationToken);

            // The list is ordered by VersionNumber descending, so if no row is flagged default,
            // the highest version is used.
            var defaultDep = remainingDeployments.FirstOrDefault(d => d.IsDefault) ?? remainingDeployments.First();
            var buildManifest = await _blobStorageService.GetBuildManifestAsync(
                documentation.PublicId,
                $"v{defaultDep.VersionNumber}",
                cancellationToken);
            // A missing build manifest falls back to the "index" slug.
            var entrySlug = buildManifest?.EntrySlug ?? "index";

            if (wasDefault)
            {
                // The background root refresh is queued only when the default changed. It gets
                // CancellationToken.None because it runs after this request has ended.
                _jobClient.Enqueue<PortalRootRefreshJob>(job => job.ExecuteAsync(documentation.Id, CancellationToken.None));
            }

            await _blobStorageService.UploadRootEntryPageAsync(
                documentation.PublicId,
                defaultDep.VersionNumber,
                documentation.SiteTitle ?? "API Documentation",
                entrySlug,
                cancellationToken);

            await _blobStorageService.UploadRootSeoFilesAsync(
                documentation.PublicId,
                defaultDep.VersionNumber,
                cancellationToken);
        }

        _logger.LogInformation("Undeployed {VersionPrefix} from documentation {DocId}. {RemainingCount} versions remaining",
            versionPrefix, documentation.PublicId, remainingDeployments.Count);
    }
}
