/*
 * Applies a portal settings update to one documentation set in a project and then refreshes
 * derived portal state. The handler resolves the project from the projects database, then loads
 * the documentation from the documentation database, matching both its public id and that
 * project's internal id. It checks billing when branding removal is newly turned on, writes the
 * settings, and assigns a default subdomain when needed. Changes are saved first. The versions
 * manifest is uploaded to blob storage only when the version switcher flag or the history limit
 * actually changed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Documentation.Application.Commands.UpdatePortalSettings;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdatePortalSettingsCommandHandler : ICommandHandler<UpdatePortalSettingsCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalSubdomainService _subdomainService;
    private readonly IIdentityModule _identityModule;
    private readonly IPortalBlobStorageService _blobStorageService;
    private readonly IBillingModule _billing;

    public UpdatePortalSettingsCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalSubdomainService subdomainService,
        IIdentityModule identityModule,
        IPortalBlobStorageService blobStorageService,
        IBillingModule billing)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _subdomainService = subdomainService;
        _identityModule = identityModule;
        _blobStorageService = blobStorageService;
        _billing = billing;
    }

    public async Task Handle(UpdatePortalSettingsCommand request, CancellationToken cancellationToken)
    {
        // Soft-deleted projects count as missing, and only the internal id and slug are projected,
        // since nothing else is used later.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.Slug })
            .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Filtering on the project's internal id means a documentation public id from another
        // project resolves to not found.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == project.Id && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Feature gate: remove branding
        if (request.HideQualetroBranding && !documentation.HideQualetroBranding)
        {
            // Runs only on the off-to-on transition, so requests that keep branding hidden or show
            // it again skip the billing call.
            await _billing.CheckFeatureAsync(documentation.OrganizationId, "remove_branding", cancellationToken);
        }

        // Captured before the update so the values can be compared with the new ones after saving.
        var previousShowVersionSwitcher = documentation.ShowVersionSwitcher;
        var previousVersionHistoryLimit = documentation.VersionHistoryLimit;

        // Theme, colors, fonts, dark mode and API reference layout are passed back from the
        // entity's current values, so this command leaves them unchanged.
        documentation.UpdatePortalSettings(
            request.PortalEnabled,
            documentation.Theme,
            documentation.BackgroundColor,
            documentation.FontFamily,
            documentation.CodeFontFamily,
            request.SiteTitle,
            request.MetaDescription,
            request.OgImageUrl,
            request.HeadScripts,
            request.BodyScripts,
            documentation.EnableDarkMode,
            request.EnableSearch,
            request.EnablePlayground,
            request.EnableCodeExamples,
            request.EnableAiChat,
            request.EnableFeedback,
            request.EnableTableOfContents,
            request.HideQualetroBranding,
            request.ShowVersionSwitcher,
            request.VersionHistoryLimit,
            documentation.ApiReferenceLayout,
            request.CustomCss,
            request.ShowDeprecationInfo,
            request.EnableCopyPageMarkdown,
            request.EnableDownloadApiSpec,
            request.EnableOpenInChatGpt,
            request.EnableOpenInClaude,
            request.ShowFullyQualifiedSchemaNames,
            request.PlaygroundEnvironmentIds);

        // An existing subdomain is never replaced; one is allocated only on the first enable when
        // none is set.
        if (request.PortalEnabled && string.IsNullOrEmpty(documentation.PortalSubdomain))
        {
            var orgSlug = await _identityModule.GetOrganizationSlugAsync(documentation.OrganizationId, cancellationToken);
            // If either slug is empty, no subdomain is allocated and the save still proceeds
            // without one.
            if (!string.IsNullOrEmpty(orgSlug) && !string.IsNullOrEmpty(project.Slug))
            {
                var generated = await _subdomainService.AllocateDefaultAsync(project.Slug, orgSlug, documentation.Id, cancellationToken);
                documentation.SetPortalSubdomain(generated);
            }
        }

        documentation.SetModified(request.ModifiedByUserId);
        // Saving happens before the manifest upload, so a failed upload leaves the settings change
        // already committed.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // For example, changing the limit from 5 to 10 with the switcher unchanged marks the
        // manifest stale, while resending identical values does not.
        var versionManifestStale =
            documentation.ShowVersionSwitcher != previousShowVersionSwitcher
            || documentation.VersionHistoryLimit != previousVersionHistoryLimit;

        if (versionManifestStale)
        {
            var deployments = await _dbContext.PortalDeployments
                .Where(d => d.DocumentationId == documentation.Id)
                .ToListAsync(cancellationToken);
            // With no deployments there is nothing to list, so no manifest is written.
            if (deployments.Count > 0)
            {
                var entries = VersionManifestBuilder.Build(deployments, documentation.ShowVersionSwitcher, documentation.VersionHistoryLimit);
                await _blobStorageService.UploadVersionsManifestAsync(documentation.PublicId, entries, cancellationToken);
            }
        }
    }
}
