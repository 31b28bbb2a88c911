/*
 * Resolves the project, finds its non-deleted component library and the shared response inside
 * that library, then loads every usage record of the response. The specifications and saved
 * versions that these usages point to are each fetched in one batched query keyed by internal id.
 * Each usage then becomes a result row, flagged as outdated when its linked version is lower than
 * the response's current version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponseUsedBy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Returns the specifications and saved spec versions that use the shared
/// response, with the linked version and whether that link is outdated.
/// </summary>
public class GetSharedResponseUsedByQueryHandler
    : IQueryHandler<GetSharedResponseUsedByQuery, List<UsedByDto>>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSharedResponseUsedByQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<List<UsedByDto>> Handle(
        GetSharedResponseUsedByQuery request,
        CancellationToken cancellationToken)
    {
        // The project id scopes the library lookup, so a response belonging to another project's
        // library is reported as not found.
        var projectId = await _projectsDbContext
            .RequireProjectIdAsync(
                request.ProjectPublicId,
                request.OrganizationId,
                cancellationToken);

        // Only the library id is projected. If more than one non-deleted library matched,
        // FirstOrDefault would take whichever row comes first.
        var library = await _dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
        {
            throw new NotFoundException(
                "Component library not found.", "LIBRARY_NOT_FOUND");
        }

        // Filtering on the library id as well as the public id limits the match to this project's
        // library.
        var sharedResponse = await _dbContext.SharedResponses
            .AsNoTracking()
            .FirstOrDefaultAsync(
                r => r.PublicId == request.SharedResponsePublicId
                  && r.ComponentLibraryId == library.Id
                  && !r.IsDeleted,
                cancellationToken);

        if (sharedResponse is null)
        {
            throw new NotFoundException(
                "Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");
        }

        var usages = await _dbContext.SharedComponentUsages
            .AsNoTracking()
            .Where(u => u.SharedResponseId == sharedResponse.Id)
            .ToListAsync(cancellationToken);

        // Distinct keeps each specification once in the IN list, so three usages in one spec give
        // a single id.
        var specIds = usages.Select(u => u.ApiSpecificationId).Distinct().ToList();
        var specs = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => specIds.Contains(s.Id))
            .Select(s => new { s.Id, s.PublicId, s.Name })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Usages with no version id are left out here and end up with null version fields in their
        // rows.
        var versionIds = usages
            .Where(u => u.SpecVersionId.HasValue)
            .Select(u => u.SpecVersionId!.Value)
            .Distinct()
            .ToList();
        var versions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => versionIds.Contains(v.Id))
            .Select(v => new { v.Id, v.PublicId, v.VersionNumber })
            .ToDictionaryAsync(v => v.Id, cancellationToken);

        return usages.Select(u =>
        {
            // Direct indexing relies on every usage's specification having been returned by the
            // batch query; a missing one raises KeyNotFoundException.
            var spec = specs[u.ApiSpecificationId];
            // A version id that the lookup did not return yields null instead of throwing.
            var version = u.SpecVersionId.HasValue
                && versions.ContainsKey(u.SpecVersionId.Value)
                ? versions[u.SpecVersionId.Value]
                : null;
            // The outdated flag uses a strict comparison: linked 2 against current 3 gives true,
            // while linked 3 against current 3 gives false.
            return new UsedByDto(
                spec.PublicId,
                spec.Name,
                version?.PublicId,
                version?.VersionNumber,
                u.LinkedVersion,
                u.LinkedVersion < sharedResponse.Version);
        }).ToList();
    }
}
