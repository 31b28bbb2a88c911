/*
 * Turns off a documentation's portal and removes everything published for it. It first checks that
 * the documentation belongs to the project and is not soft-deleted, then rejects the call if the
 * portal is already off. The settings are rewritten with only the enabled flag changed. All
 * deployment rows are removed in the same save, and only after that commit are the published and
 * preview files deleted. If a file deletion throws, the database change stays committed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using Qualetro.Modules.Documentation.Application.Commands.UnpublishPortal;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Turns a portal off and deletes its deployments and its published and preview files; the
/// documentation record itself is kept.
/// </summary>
public class UnpublishPortalCommandHandler : ICommandHandler<UnpublishPortalCommand>, IRequestHandler<UnpublishPortalCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;
    private readonly ILogger<UnpublishPortalCommandHandler> _logger;

    public UnpublishPortalCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService,
        ILogger<UnpublishPortalCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
        _logger = logger;
    }

    /// <summary>
    /// Throws NotFoundException for an unknown or soft-deleted documentation, and
    /// ValidationException if the portal is already disabled.
    /// </summary>
    public async Task Handle(UnpublishPortalCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // A repeated unpublish fails here before any file is touched, so files left behind by an
        // earlier failed deletion are not retried by calling this again.
        if (!documentation.PortalEnabled)
        {
            throw ValidationException.ForProperty(
                "PortalEnabled",
                "Portal is already disabled. Nothing to unpublish.");
        }

        _logger.LogInformation("Unpublishing portal for documentation {DocId}", documentation.PublicId);

        // Every other argument passes back the current value, so only portalEnabled changes. If
        // UpdatePortalSettings gains a parameter, it must be passed through here as well, or
        // unpublishing would alter that setting.
        documentation.UpdatePortalSettings(
            portalEnabled: false,
            theme: documentation.Theme,
            backgroundColor: documentation.BackgroundColor,
            fontFamily: documentation.FontFamily,
            codeFontFamily: documentation.CodeFontFamily,
            siteTitle: documentation.SiteTitle,
            metaDescription: documentation.MetaDescription,
            ogImageUrl: documentation.OgImageUrl,
            headScripts: documentation.HeadScripts,
            bodyScripts: documentation.BodyScripts,
            enableDarkMode: documentation.EnableDarkMode,
            enableSearch: documentation.EnableSearch,
            enablePlayground: documentation.EnablePlayground,
            enableCodeExamples: documentation.EnableCodeExamples,
            enableAiChat: documentation.EnableAiChat,
            enableFeedback: documentation.EnableFeedback,
            enableTableOfContents: documentation.EnableTableOfContents,
            hideQualetroBranding: documentation.HideQualetroBranding,
            showVersionSwitcher: documentation.ShowVersionSwitcher,
            versionHistoryLimit: documentation.VersionHistoryLimit,
            apiReferenceLayout: documentation.ApiReferenceLayout,
            customCss: documentation.CustomCss,
            showDeprecationInfo: documentation.ShowDeprecationInfo,
            enableCopyPageMarkdown: documentation.EnableCopyPageMarkdown,
            enableDownloadApiSpec: documentation.EnableDownloadApiSpec,
            enableOpenInChatGpt: documentation.EnableOpenInChatGpt,
            enableOpenInClaude: documentation.EnableOpenInClaude,
            portalShowFullSchemaNames: documentation.PortalShowFullSchemaNames,
            playgroundEnvironmentIds: documentation.PlaygroundEnvironmentIds);
        // Records which user made the change on the documentation.
        documentation.SetModified(request.ModifiedByUserId);
        // The deployment rows go in the same save, as undeploy removes one version's row.
        _dbContext.PortalDeployments.RemoveRange(await _dbContext.PortalDeployments
            .Where(d => d.DocumentationId == documentation.Id).ToListAsync(cancellationToken));

        // One save commits the disabled flag, the modification stamp and every deployment removal
        // together.
        await _dbContext.SaveChangesAsync(cancellationToken);
        // Files are deleted after the commit, so a failure here cannot roll back the database
        // change.
        await _blobStorageService.DeletePortalAsync(documentation.PublicId, cancellationToken);

        // Preview files are removed too, so nothing of the portal stays in storage.
        await _blobStorageService.DeletePreviewAsync(documentation.PublicId, cancellationToken);

        _logger.LogInformation("Portal unpublished and files deleted for documentation {DocId}", documentation.PublicId);
    }
}
