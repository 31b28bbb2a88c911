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
        var projectIds = await _projectsModule.GetProjectIdsForOrgAsync(organizationId, cancellationToken);

        // Counts custom pages of draft and published versions of the documentation in the
        // organisation's projects; other version statuses and deleted rows are excluded from the
        // plan limit.
        var documentationIds = _dbContext.Documentations
            .Where(d => projectIds.Contains(d.ProjectId) && !d.IsDeleted)
            .Select(d => d.Id);
        var versionIds = _dbContext.DocVersions
            .Where(v => documentationIds.Contains(v.DocumentationId)
                && (v.Status == DocVersionStatus.Draft || v.Status == DocVersionStatus.Published)
                && !v.IsDeleted)
            .Select(v => v.Id);
        return await _dbContext.DocPages
            .AsNoTracking()
            .Where(p => versionIds.Contains(p.DocVersionId)
                && p.PageType == DocPageType.Custom
                && !p.IsDeleted)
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
        var latest = await _apiDesignModule.GetLatestPublishedVersionsAsync(
            new[] { specId }, cancellationToken);
        // A missing or null entry means the spec has nothing published, so no snapshot can be
        // stale.
        if (!latest.TryGetValue(specId, out var info) || info is null)
            return Array.Empty<DocSnapshotDriftRowDto>();

        // Doc versions that hold ANY API spec snapshot of this spec, in this org. Each snapshot
        // records the spec version it was taken from (ReferenceId below) and its version number.
        var docsWithSnapshot = await _dbContext.ApiSpecSnapshots
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                && s.SourceSpecId == specId
                && !s.IsDeleted)
            .Select(s => new { s.DocVersionId, ReferenceId = s.SourceVersionId, s.SourceVersionNumber })
            .ToListAsync(cancellationToken);

        // No snapshot points at this spec, so there are no rows to report.
        if (docsWithSnapshot.Count == 0) return Array.Empty<DocSnapshotDriftRowDto>();

        var docVersionIds = docsWithSnapshot.Select(a => a.DocVersionId).Distinct().ToList();

        var docVersionInfo = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => docVersionIds.Contains(v.Id) && !v.IsDeleted)
            .Join(_dbContext.Documentations, v => v.DocumentationId, d => d.Id, (v, d) => new
            {
                v.Id,
                v.PublicId,
                v.DocumentationId,
                DocPublicId = d.PublicId,
                v.VersionNumber,
                v.Status,
            })
            .ToListAsync(cancellationToken);

        // Keyed by internal doc version id; ids are unique, so ToDictionary cannot hit a duplicate
        // key.
        var docInfoById = docVersionInfo.ToDictionary(v => v.Id);
        docsWithSnapshot = docsWithSnapshot.Where(a => docInfoById.ContainsKey(a.DocVersionId)).ToList();

        // Source version numbers for the "from" badge, as recorded on the snapshots.
        var specVersionInfo = docsWithSnapshot
            .GroupBy(a => a.ReferenceId)
            .ToDictionary(g => g.Key, g => g.First().SourceVersionNumber);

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

        // The latest published version carries the spec's public id.
        var specPublicId = info.SpecPublicId;
        // Falls back to "API" as the display name when the spec's metadata is not returned.
        var specName = (await _apiDesignModule.GetSpecInfoByIdsAsync(new[] { specId }, cancellationToken))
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
                specVersionInfo.TryGetValue(s.SourceVersionId, out var srcVer) ? srcVer : string.Empty,
                info.VersionNumber,
                s.DocVersionStatus < DocVersionStatus.Published))
            .ToList();
    }
}
