/*
 * Turns a portal read request into projected content. It loads the documentation by public id and
 * validates any preview token against it. It then builds a gated version query, picks one version,
 * and passes the documentation, the version and a default flag to the projector. It returns null
 * when the documentation is missing, the token does not match, or no version passes the gate.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalContentReadQueryHandler : IQueryHandler<GetPortalContentReadQuery, PortalContentReadDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IPortalContentProjector _projector;
    private readonly IPreviewTokenService _previewTokenService;

    public GetPortalContentReadQueryHandler(
        DocumentationDbContext dbContext,
        IPortalContentProjector projector,
        IPreviewTokenService previewTokenService)
    {
        _dbContext = dbContext;
        _projector = projector;
        _previewTokenService = previewTokenService;
    }

    public async Task<PortalContentReadDto?> Handle(
        GetPortalContentReadQuery request,
        CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters turns off the context's global filters, so the IsDeleted checks here
        // and in the Include filters below are the only deletion guards.
        var documentation = await _dbContext.Documentations
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(
                d => d.PublicId == request.DocumentationPublicId && !d.IsDeleted,
                cancellationToken);
        if (documentation == null)
            return null;

        var previewBypass = false;
        if (!string.IsNullOrEmpty(request.PreviewToken))
        {
            // A token that cannot be unprotected, or that names another documentation, ends the
            // request with null instead of falling back to public content.
            if (!_previewTokenService.TryUnprotect(request.PreviewToken, out var documentationPublicId)
                || documentationPublicId != documentation.PublicId)
                return null;
            previewBypass = true;
        }

        // The query is only composed here. Each branch below runs it with its own extra filter,
        // and AsSplitQuery loads pages and snapshots in separate queries.
        var gatedVersions = _dbContext.DocVersions
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(v => v.Pages.Where(p => !p.IsDeleted))
            .Include(v => v.SpecSnapshots.Where(s => !s.IsDeleted))
            .AsSplitQuery()
            .Where(v => v.DocumentationId == documentation.Id && !v.IsDeleted);
        if (!previewBypass)
        {
            // Outside preview only public versions that are Published are visible; the requested
            // or default version also passes through this gate.
            gatedVersions = gatedVersions.Where(
                v => v.Visibility == DocVisibility.Public
                     && v.Status == DocVersionStatus.Published);
        }

        // The default deployment is read before the version is chosen because it serves as a
        // fallback target and also decides isDefault.
        var defaultDeployment = await _dbContext.PortalDeployments
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(pd => pd.DocumentationId == documentation.Id && pd.IsDefault)
            .Select(pd => new { pd.DocVersionId })
            .FirstOrDefaultAsync(cancellationToken);

        DocVersion? version;
        // An explicit version id always wins. In preview the default deployment is ignored and the
        // highest VersionNumber of any status is taken.
        if (request.DocVersionPublicId != null)
        {
            version = await gatedVersions.FirstOrDefaultAsync(
                v => v.PublicId == request.DocVersionPublicId,
                cancellationToken);
        }
        else if (!previewBypass && defaultDeployment != null)
        {
            // If the gate hides the deployed version, for example because it is not published, the
            // latest published version is used instead.
            version = await gatedVersions.FirstOrDefaultAsync(
                v => v.Id == defaultDeployment.DocVersionId,
                cancellationToken)
                ?? await LatestPublishedAsync(gatedVersions, cancellationToken);
        }
        else if (previewBypass)
        {
            version = await gatedVersions
                .OrderByDescending(v => v.VersionNumber)
                .FirstOrDefaultAsync(cancellationToken);
        }
        else
        {
            version = await LatestPublishedAsync(gatedVersions, cancellationToken);
        }
        if (version == null)
            return null;

        // With a deployment pointing at version id 3 and version 5 returned, this gives false.
        // With no deployment, any published version counts as default.
        var isDefault = defaultDeployment != null
            ? defaultDeployment.DocVersionId == version.Id
            : version.Status == DocVersionStatus.Published;
        return await _projector.ProjectAsync(documentation, version, isDefault, cancellationToken);
    }

    /// <summary>
    /// Published versions 1 and 2 plus draft 3 yield version 2.
    /// </summary>
    private static Task<DocVersion?> LatestPublishedAsync(
        IQueryable<DocVersion> gatedVersions,
        CancellationToken ct) =>
        gatedVersions
            .Where(v => v.Status == DocVersionStatus.Published)
            .OrderByDescending(v => v.VersionNumber)
            .FirstOrDefaultAsync(ct);
}
