/*
 * Lists the documentation versions in a project that hold snapshots of a given API spec. The
 * project id comes from the projects store, and the spec id comes from the API design lookup
 * scoped to that project. Only after both are resolved does it query documentation data. The query
 * joins non-deleted snapshots of the spec to their non-deleted versions and then to non-deleted
 * documents of that project.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Documentation.Application.Queries.GetSpecUsageInDocs;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetSpecUsageInDocsQueryHandler : IQueryHandler<GetSpecUsageInDocsQuery, SpecUsageInDocsResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignLookup _apiDesignModule;

    public GetSpecUsageInDocsQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignLookup apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<SpecUsageInDocsResult> Handle(GetSpecUsageInDocsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var specId = await _apiDesignModule.GetSpecIdInProjectAsync(
            request.SpecPublicId, projectId, cancellationToken);

        // If the spec is not found in this project, the handler returns an empty negative result
        // rather than failing, and no documentation query runs.
        if (specId is null)
            return new SpecUsageInDocsResult(false, Array.Empty<SpecUsageDto>());

        var usages = await _dbContext.ApiSpecSnapshots
            .AsNoTracking()
            .Where(s => s.SourceSpecId == specId.Value && !s.IsDeleted)
            .Join(
                _dbContext.DocVersions.AsNoTracking().Where(v => !v.IsDeleted),
                snapshot => snapshot.DocVersionId,
                version => version.Id,
                (snapshot, version) => new { snapshot, version })
            .Join(
                _dbContext.Documentations.AsNoTracking().Where(d => d.ProjectId == projectId && !d.IsDeleted),
                sv => sv.version.DocumentationId,
                doc => doc.Id,
                (sv, doc) => new { sv.snapshot, sv.version, doc })
            .Where(x => request.IncludePublished
                ? x.version.Status == DocVersionStatus.Draft
                    || x.version.Status == DocVersionStatus.Review
                    || x.version.Status == DocVersionStatus.Published
                    || x.version.Status == DocVersionStatus.Archived
                : x.version.Status == DocVersionStatus.Draft || x.version.Status == DocVersionStatus.Review)
            .Select(x => new SpecUsageDto(
                DocumentationPublicId: x.doc.PublicId,
                VersionPublicId: x.version.PublicId,
                VersionNumber: x.version.VersionNumber,
                SnapshotVersionNumber: x.snapshot.SourceVersionNumber,
                DocVersionStatus: x.version.Status))
            .ToListAsync(cancellationToken);

        // The flag is true exactly when at least one row matched. For example, one Draft version
        // holding the spec yields true with that single row.
        return new SpecUsageInDocsResult(usages.Count > 0, usages);
    }
}
