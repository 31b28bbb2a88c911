using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Documentation.Contracts;
using Qualetro.Modules.Documentation.Contracts.Dtos;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Contracts;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

public sealed class DocumentationModule : IDocumentationModule
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IProjectsModule _projectsModule;
    private readonly IApiDesignSpecMetadata _apiDesignModule;

    public DocumentationModule(
        DocumentationDbContext dbContext,
        IProjectsModule projectsModule,
        IApiDesignSpecMetadata apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsModule = projectsModule;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<int> GetCustomPageCountAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        var projectIds = await _projectsModule.GetProjectIdsByOrganizationAsync(organizationId, cancellationToken);

        // Counts only draft and published documentation in the organisation's projects; other
        // statuses and deleted rows are excluded from the plan limit.
        return await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => projectIds.Contains(d.ProjectId)
                && (d.Status == DocumentationStatus.Draft || d.Status == DocumentationStatus.Published)
                && !d.IsDeleted)
            .CountAsync(cancellationToken);
    }

    public async Task<int> GetCustomDomainCountAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        // Any status other than None counts, so a domain that is set up but not yet active still
        // uses up the limit.
        return await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.OrganizationId == organizationId
                && d.CustomDomainStatus != CustomDomainStatus.None
                && !d.IsDeleted)
            .CountAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<DocSnapshotDriftRowDto>> GetStaleSnapshotsForSpecAsync(
        long organizationId,
        long specId,
        CancellationToken cancellationToken = default)
    {
        // Bail when the spec has no published version at all. There's nothing
        // to drift toward, so the snapshot stays "current" by definition.
        var latest = await _apiDesignModule.GetLatestPublishedVersionForSpecsAsync(
            new[] { specId }, cancellationToken);
        // A missing or null entry means the spec has nothing published, so no snapshot can be
        // stale.
        if (!latest.TryGetValue(specId, out var info) || info is null)
            return Array.Empty<DocSnapshotDriftRowDto>();

        // All non-deleted versions of the spec created in this org. Joined
        // against our tree items via ReferenceId; spec versions are org-scoped
        // by IApiDesignSpecMetadata so the join target is naturally narrowed.
        var specVersions = await _apiDesignModule.GetVersionsForSpecAsync(
            organizationId, specId, cancellationToken);
        var specVersionIds = specVersions.Select(v => v.VersionId).ToList();
        // With no spec versions in this organisation there is nothing to match tree items against.
        if (specVersionIds.Count == 0) return Array.Empty<DocSnapshotDriftRowDto>();

        // Docs that have ANY API Reference leaf pointing at one of these spec
        // versions. We restrict to non-deleted docs under this org; the spec
        // metadata guarantees the spec versions are org-owned for the caller.
        var docsWithSnapshot = await _dbContext.DocTreeItems
            .AsNoTracking()
            .Where(t => t.Type == DocTreeItemType.ApiReferenceLeaf
                && t.ReferenceType == "ApiSpecVersion"
                && specVersionIds.Contains(t.ReferenceId)
                && !t.IsDeleted)
            .Select(t => new { t.DocVersionId, t.ReferenceId })
            .ToListAsync(cancellationToken);

        // No API reference leaf points at these spec versions, so there are no rows to report.
        if (docsWithSnapshot.Count == 0) return Array.Empty<DocSnapshotDriftRowDto>();

        var docVersionIds = docsWithSnapshot.Select(a => a.DocVersionId).Distinct().ToList();

        var docVersionInfo = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => docVersionIds.Contains(v.Id) && !v.IsDeleted)
            .Select(v => new
            {
                v.Id,
                v.PublicId,
                v.DocumentationId,
                DocPublicId = v.Documentation.PublicId,
                v.VersionNumber,
                v.Status,
            })
            .ToListAsync(cancellationToken);

        // Keyed by internal doc version id; ids are unique, so ToDictionary cannot hit a duplicate
        // key.
        var docInfoById = docVersionInfo.ToDictionary(v => v.Id);

        // Source version rows — need VersionNumber for the "from" badge AND to
        // map back to the owning docId for the per-doc published-version compare.
        var specVersionInfo = specVersions.ToDictionary(v => v.VersionId);

        // Per (docId, sourceSpecVersionId): the highest non-deleted doc VERSION
        // that snapshots this spec version. Anything older is superseded.
        var latestPerDocSource = docsWithSnapshot
            .GroupBy(a => (DocId: docInfoById[a.DocVersionId].DocumentationId, SpecVersionId: a.ReferenceId))
            .ToDictionary(
                g => g.Key,
                g => g.Max(a => docInfoById[a.DocVersionId].VersionNumber));

        // The per-doc highest published VERSION NUMBER (if any). Used as the
        // 3rd drift condition — a doc whose source matches the spec-wide latest
        // can still drift behind if the doc itself shipped a fresh version.
        var documentationIds = docVersionInfo.Select(v => v.DocumentationId).Distinct().ToList();
        // Only published, non-deleted versions are considered; a documentation with no published
        // version has no entry here, so a published row for it never passes Condition C.
        var latestPublishedByDoc = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => documentationIds.Contains(v.DocumentationId)
                && v.Status == DocVersionStatus.Published
                && !v.IsDeleted)
            .GroupBy(v => v.DocumentationId)
            .Select(g => new { DocumentationId = g.Key, VersionNumber = g.Max(v => v.VersionNumber) })
            .ToDictionaryAsync(x => x.DocumentationId, x => x.VersionNumber, cancellationToken);

        // Falls back to an empty Guid when the spec's public id is not returned.
        var specPublicId = (await _apiDesignModule.GetSpecsPublicIdsAsync(new[] { specId }, cancellationToken))
            .TryGetValue(specId, out var pid) ? pid : System.Guid.Empty;
        // Falls back to "API" as the display name when the spec's metadata is not returned.
        var specName = (await _apiDesignModule.GetSpecsByIdsAsync(organizationId, new[] { specId }, cancellationToken))
            .TryGetValue(specId, out var meta) ? meta.Name : "API";

        // Keeps only the highest doc version per (documentation, spec version) pair; older doc
        // versions snapshotting the same spec version are dropped even if they still hold a
        // reference.
        return docsWithSnapshot
            .Where(a => latestPerDocSource.TryGetValue((docInfoById[a.DocVersionId].DocumentationId, a.ReferenceId), out var max)
                && docInfoById[a.DocVersionId].VersionNumber == max)
            .Select(a => new
            {
                DocumentationPublicId = docInfoById[a.DocVersionId].DocPublicId,
                DocVersionInternalId = docInfoById[a.DocVersionId].Id,
                DocVersionPublicId = docInfoById[a.DocVersionId].PublicId,
                DocVersionNumber = docInfoById[a.DocVersionId].VersionNumber,
                DocVersionDocId = docInfoById[a.DocVersionId].DocumentationId,
                DocVersionStatus = docInfoById[a.DocVersionId].Status,
                SourceVersionId = a.ReferenceId,
            })
            .Where(s =>
                // Condition A
                !(s.SourceVersionId == info.VersionId)
                &&
                // Condition C — doc isn't superseded by a newer publish on its own
                (
                    s.DocVersionStatus < DocVersionStatus.Published
                    || (s.DocVersionStatus == DocVersionStatus.Published
                        && latestPublishedByDoc.TryGetValue(s.DocVersionDocId, out var docMax)
                        && s.DocVersionNumber == docMax)
                ))
            .Select(s => new DocSnapshotDriftRowDto(
                specPublicId,
                specName,
                s.DocumentationPublicId,
                s.DocVersionPublicId,
                s.DocVersionNumber,
                char.ToLowerInvariant(s.DocVersionStatus.ToString()[0]) + s.DocVersionStatus.ToString()[1..],
                specVersionInfo.TryGetValue(s.SourceVersionId, out var srcVer) ? srcVer.VersionNumber : string.Empty,
                info.VersionNumber,
                s.DocVersionStatus < DocVersionStatus.Published))
            .ToList();
    }
}
