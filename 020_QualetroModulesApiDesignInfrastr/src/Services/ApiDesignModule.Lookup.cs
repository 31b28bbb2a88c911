/*
 * Reads API specifications and their parts from the database without change tracking, skips
 * soft-deleted rows, and shapes the results into read-only DTOs. The analysis context loads a
 * specification by its numeric id, then runs separate queries for its endpoints, in sort order,
 * and its schemas. The basic info lookup finds a specification by its public GUID and selects only
 * a few fields in the database.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule
{
    public async Task<SpecAnalysisContextDto?> GetSpecAnalysisContextAsync(long specId, CancellationToken cancellationToken)
    {
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
                                .FirstOrDefaultAsync(s => s.Id == specId && !s.IsDeleted, cancellationToken);
        // A missing or soft-deleted specification returns null before the endpoint and schema
        // queries run.
        if (spec == null) return null;

        var endpoints = await _dbContext.Endpoints.AsNoTracking()
                               .Where(e => e.ApiSpecificationId == specId && !e.IsDeleted)
                               .OrderBy(e => e.SortOrder)
                               .Select(e => new EndpointAnalysisItemDto(
                                    e.Id,
                                    e.PublicId,
                                    e.Path,
                                    e.Method.ToString().ToLowerInvariant(),
                                    e.Summary,
                                    e.Description))
                               .ToListAsync(cancellationToken);

        // Schemas are loaded as whole entities and mapped afterwards, so ParseSchemaProperties
        // runs in memory. No ordering is applied.
        var schemas = await _dbContext.Schemas.AsNoTracking()
                               .Where(s => s.ApiSpecificationId == specId && !s.IsDeleted)
                               .ToListAsync(cancellationToken);
        var schemaItems = schemas.Select(s => new SchemaAnalysisItemDto(
            s.Id,
            s.PublicId,
            s.Name,
            s.Description,
            ParseSchemaProperties(s.JsonSchema))).ToList();

        return new SpecAnalysisContextDto(
            spec.Id,
            spec.PublicId,
            spec.Name,
            endpoints,
            schemaItems);
    }

    public async Task<SpecBasicInfoDto?> GetSpecBasicInfoAsync(Guid specPublicId, CancellationToken cancellationToken)
    {
        // Returns null when no non-deleted specification has this public id.
        return await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => new SpecBasicInfoDto(
                s.Id,
                s.PublicId,
                s.Name))
            .FirstOrDefaultAsync(cancellationToken);
    }

}
