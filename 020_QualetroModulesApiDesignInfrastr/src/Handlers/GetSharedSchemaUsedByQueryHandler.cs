/*
 * Lists where a shared schema is used, resolving the project, then its component library, then the
 * schema, with each lookup narrowing the next. Usage rows for the schema are loaded, and their
 * specification and version ids are batch-fetched into dictionaries so each usage maps to a DTO
 * without per-row queries. Each result flags whether the usage links an older schema version.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemaUsedBy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSharedSchemaUsedByQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetSharedSchemaUsedByQuery, List<UsedByDto>>
{
    public async Task<List<UsedByDto>> Handle(GetSharedSchemaUsedByQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Takes the first non-deleted library of the project; with none, a not-found error ends
        // the query before any schema lookup.
        var library = await dbContext.ComponentLibraries.AsNoTracking()
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Matching on the library id as well as the public id keeps schemas of other projects out.
        var sharedSchema = await dbContext.SharedSchemas.AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SharedSchemaPublicId
                     && s.ComponentLibraryId == library.Id
                     && !s.IsDeleted,
                cancellationToken)
            ?? throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        var usages = await dbContext.SharedComponentUsages.AsNoTracking()
            .Where(u => u.SharedSchemaId == sharedSchema.Id)
            .ToListAsync(cancellationToken);

        // Distinct ids keep the IN list short when several usages share one specification.
        var specIds = usages.Select(u => u.ApiSpecificationId).Distinct().ToList();
        var specs = await dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => specIds.Contains(s.Id))
            .Select(s => new { s.Id, s.PublicId, s.Name })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Usages without a version id are left out here and later get null version fields.
        var versionIds = usages
            .Where(u => u.SpecVersionId.HasValue)
            .Select(u => u.SpecVersionId!.Value)
            .Distinct()
            .ToList();
        var versions = await dbContext.SpecVersions.AsNoTracking()
            .Where(v => versionIds.Contains(v.Id))
            .Select(v => new { v.Id, v.PublicId, v.VersionNumber })
            .ToDictionaryAsync(v => v.Id, cancellationToken);

        return usages.Select(u =>
        {
            var spec = specs[u.ApiSpecificationId];
            // A version id with no loaded row also yields null.
            var version = u.SpecVersionId.HasValue && versions.TryGetValue(u.SpecVersionId.Value, out var found)
                ? found
                : null;
            // The last argument is true when the usage lags, e.g. linked version 2 against schema
            // version 3.
            return new UsedByDto(
                spec.PublicId,
                spec.Name,
                version?.PublicId,
                version?.VersionNumber,
                u.LinkedVersion,
                u.LinkedVersion < sharedSchema.Version);
        }).ToList();
    }
}
