/*
 * Read-only lookups for published spec snapshots, endpoint response projections, schema snapshots,
 * schema AI context and project-scoped schema ids. Every query uses AsNoTracking and skips
 * soft-deleted rows, and each method returns null when its target is not found. The response
 * projection only gates on the endpoint having a spec version, then hands off to the
 * LoadEndpointForProjectionAsync and BuildResponseProjectionAsync helpers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.Projects.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<PublishedSpecSnapshotDto?> GetPublishedSpecSnapshotAsync(long specId, CancellationToken cancellationToken = default)
    {
        // Ordering by PublishedAt descending makes FirstOrDefault pick the latest published
        // version. The join drops versions whose specification is deleted, so a deleted spec
        // yields null even if it has published versions.
        var snapshot = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId && v.Status == VersionStatus.Published && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking().Where(s => !s.IsDeleted),
                v => v.ApiSpecificationId,
                s => s.Id,
                (v, s) => new PublishedSpecSnapshotDto(s.Id, v.Id, v.VersionNumber, s.Name, v.OpenApiSnapshot))
            .FirstOrDefaultAsync(cancellationToken);

        return snapshot;
    }

    public async Task<DraftResponseProjectionDto?> GetResponseProjectionForEndpointAsync(long endpointId, CancellationToken cancellationToken = default)
    {
        var endpoint = await LoadEndpointForProjectionAsync(endpointId, cancellationToken);
        // Both a missing endpoint and an endpoint with no SpecVersionId return null, because the
        // projection needs a version id.
        if (endpoint?.SpecVersionId is null) return null;

        return await BuildResponseProjectionAsync(endpoint, endpoint.SpecVersionId.Value, cancellationToken);
    }

    public async Task<SchemaSnapshotDto?> GetSchemaSnapshotAsync(long schemaId, CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.Id == schemaId && !s.IsDeleted,
                cancellationToken);

        if (schema is null) return null;

        // Returns the stored JsonSchema text as is, along with the ids and name.
        return new SchemaSnapshotDto(schema.Id, schema.PublicId, schema.Name, schema.JsonSchema);
    }

    public async Task<SchemaAiContextDto?> GetSchemaAiContextAsync(long schemaId, CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == schemaId && !s.IsDeleted, cancellationToken);

        if (schema is null) return null;

        // The owning specification may be missing or deleted; the schema context is still
        // returned, with name "Unknown" and a null BasePath.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == schema.ApiSpecificationId && !s.IsDeleted)
            .Select(s => new { s.Name, s.BasePath })
            .FirstOrDefaultAsync(cancellationToken);

        var properties = ParseSchemaProperties(schema.JsonSchema);

        return new SchemaAiContextDto(
            schema.Id,
            schema.PublicId,
            schema.Name,
            schema.Description,
            schema.JsonSchema,
            spec?.Name ?? "Unknown",
            spec?.BasePath,
            properties);
    }

    /// <summary>
    /// Returns null if the public id is unknown, the schema or its specification is deleted, or the
    /// specification belongs to another project. Casting to long? makes an empty result null
    /// instead of 0.
    /// </summary>
    public async Task<long?> GetSchemaIdInProjectAsync(Guid schemaPublicId, long projectId, CancellationToken cancellationToken = default)
    {
        // Schema doesn't carry ProjectId directly — join through ApiSpecification.
        return await _dbContext.Schemas
            .AsNoTracking()
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking(),
                sc => sc.ApiSpecificationId,
                sp => sp.Id,
                (sc, sp) => new { sc, sp })
            .Where(j => j.sc.PublicId == schemaPublicId
                     && !j.sc.IsDeleted
                     && j.sp.ProjectId == projectId
                     && !j.sp.IsDeleted)
            .Select(j => (long?)j.sc.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
