using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Shared.Abstractions;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;
public partial class ApiDesignModule : IApiDesignModule
    , IApiDesignLookup
    , IApiDesignSpecMetadata
    , IApiDesignContracts
    , IApiDesignGovernance
    , IApiDesignAuthoring
    , IApiDesignAiContext
{
    /// <summary>
    /// Lookup by internal id. Soft-deleted and unknown ids both give null.
    /// </summary>
    private async Task<SchemaSnapshotDto?> GetSchemaInternal(long schemaId, CancellationToken cancellationToken)
        => await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.Id == schemaId && !s.IsDeleted)
            .Select(s => new SchemaSnapshotDto(s.Id, s.PublicId, s.Name, s.JsonSchema))
            .FirstOrDefaultAsync(cancellationToken);
    /// <summary>
    /// There is no project check here. Callers needing project scoping use
    /// GetSchemaSnapshotInProjectAsync.
    /// </summary>
    public async Task<SchemaSnapshotDto?> GetSchemaSnapshotByPublicIdAsync(Guid schemaPublicId, CancellationToken cancellationToken)
        => await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.PublicId == schemaPublicId && !s.IsDeleted)
            .Select(s => new SchemaSnapshotDto(s.Id, s.PublicId, s.Name, s.JsonSchema))
            .FirstOrDefaultAsync(cancellationToken);
    /// <summary>
    /// The join keeps only schemas whose spec belongs to projectId and is not soft-deleted. A
    /// schema in another project, or under a deleted spec, returns null exactly like an unknown id.
    /// </summary>
    public async Task<SchemaSnapshotDto?> GetSchemaSnapshotInProjectAsync(
        Guid schemaPublicId,
        long projectId,
        CancellationToken cancellationToken)
        => await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.PublicId == schemaPublicId && !s.IsDeleted)
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking()
                    .Where(spec => spec.ProjectId == projectId && !spec.IsDeleted),
                s => s.ApiSpecificationId,
                spec => spec.Id,
                (s, spec) => new SchemaSnapshotDto(s.Id, s.PublicId, s.Name, s.JsonSchema))
            .FirstOrDefaultAsync(cancellationToken);
}
