/*
 * Lists the shared components an API specification links to, optionally narrowed to one of its
 * versions. The handler resolves the project, then the spec and version by public ID within that
 * project. It loads the matching usage rows and batch-loads the referenced shared schemas, shared
 * responses and their component libraries in one query each, rather than one query per row. Each
 * usage then becomes a DTO giving kind, library scope, linked and latest version and an outdated
 * flag, with a placeholder when the referenced component is not found.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedComponentUsages;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSharedComponentUsagesQueryHandler : IQueryHandler<GetSharedComponentUsagesQuery, List<SharedComponentUsageDto>>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// The projects context is used only to turn the project public ID into its numeric id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSharedComponentUsagesQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<List<SharedComponentUsageDto>> Handle(GetSharedComponentUsagesQuery request, CancellationToken cancellationToken)
    {
        // Resolve project public ID to long id
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on both public ID and project id means a spec that exists under another project
        // is reported as not found. Only the Id column is projected.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
            throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // When no version is requested this stays null and usages from every version of the spec
        // are returned.
        long? versionId = null;
        if (request.VersionPublicId.HasValue)
        {
            // The version must belong to the spec found above; a version public ID from another
            // spec gives VERSION_NOT_FOUND.
            var version = await _dbContext.SpecVersions.AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (version is null)
                throw new NotFoundException("Spec version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        var query = _dbContext.SharedComponentUsages.AsNoTracking()
            .Where(u => u.ApiSpecificationId == spec.Id);

        if (versionId.HasValue)
            query = query.Where(u => u.SpecVersionId == versionId.Value);

        // Usages are materialized here because the schema and response ID lists below are built in
        // memory from them.
        var usages = await query.ToListAsync(cancellationToken);

        // Batch-fetch shared schemas and responses
        var schemaIds = usages
            .Where(u => u.SharedSchemaId.HasValue)
            .Select(u => u.SharedSchemaId!.Value)
            .Distinct()
            .ToList();

        // Fetch schemas with inline type flattening
        var schemas = await (from s in _dbContext.SharedSchemas.AsNoTracking()
                             where schemaIds.Contains(s.Id)
                             select new
                             {
                                 // Contains on the in-memory ID list becomes a set filter in SQL.
                                 // An empty list yields an empty dictionary keyed by Id.
                                 s.Id,
                                 s.PublicId,
                                 s.Name,
                                 s.Version,
                                 LibraryId = s.ComponentLibraryId,
                             })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Fetch responses with inline type flattening
        var responseIds = usages
            .Where(u => u.SharedResponseId.HasValue)
            .Select(u => u.SharedResponseId!.Value)
            .Distinct()
            .ToList();

        var responses = await (from r in _dbContext.SharedResponses.AsNoTracking()
                               where responseIds.Contains(r.Id)
                               select new
                               {
                                   r.Id,
                                   r.PublicId,
                                   r.Name,
                                   r.Version,
                                   LibraryId = r.ComponentLibraryId,
                               })
            .ToDictionaryAsync(r => r.Id, cancellationToken);

        // Fetch library scopes
        var libraryIds = schemas.Values.Select(s => s.LibraryId)
            .Concat(responses.Values.Select(r => r.LibraryId))
            .Distinct().ToList();

        // Library IDs come only from schemas and responses that were actually found, so the
        // library lookups below assume each found component's library row exists.
        var libraries = await (from l in _dbContext.ComponentLibraries.AsNoTracking()
                               where libraryIds.Contains(l.Id)
                               select new { l.Id, l.Scope })
            .ToDictionaryAsync(l => l.Id, cancellationToken);

        return usages.Select(u =>
        {
            // The schema reference is checked first, so a usage with both IDs set is reported as a
            // schema. For example, linked version 2 against schema version 3 gives outdated true,
            // and the scope enum name is lowercased.
            if (u.SharedSchemaId.HasValue && schemas.TryGetValue(u.SharedSchemaId.Value, out var s))
            {
                var lib = libraries[s.LibraryId];
                return new SharedComponentUsageDto(
                    u.PublicId,
                    s.PublicId,
                    s.Name,
                    "schema",
                    lib.Scope.ToString().ToLowerInvariant(),
                    u.LinkedVersion,
                    s.Version,
                    u.LinkedVersion < s.Version,
                    u.LocalOverrideName);
            }
            // Reached when there is no schema ID or the schema row was not found.
            if (u.SharedResponseId.HasValue && responses.TryGetValue(u.SharedResponseId.Value, out var r))
            {
                var lib2 = libraries[r.LibraryId];
                return new SharedComponentUsageDto(
                    u.PublicId,
                    r.PublicId,
                    r.Name,
                    "response",
                    lib2.Scope.ToString().ToLowerInvariant(),
                    u.LinkedVersion,
                    r.Version,
                    u.LinkedVersion < r.Version,
                    u.LocalOverrideName);
            }

            // Neither referenced component was found: the placeholder reports name "[Deleted]",
            // kind and scope "unknown" and latest version 0, and is never flagged outdated.
            return new SharedComponentUsageDto(
                u.PublicId, Guid.Empty, "[Deleted]", "unknown", "unknown",
                u.LinkedVersion, 0, false, u.LocalOverrideName);
        }).ToList();
    }
}
