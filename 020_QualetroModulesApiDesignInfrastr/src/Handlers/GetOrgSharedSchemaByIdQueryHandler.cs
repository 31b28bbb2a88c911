using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedSchemaById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles get org shared schema by id query.
/// </summary>
public class GetOrgSharedSchemaByIdQueryHandler : IQueryHandler<GetOrgSharedSchemaByIdQuery, SharedSchemaDetailDto>
{
    /// <summary>
    /// Every query in this handler runs with no tracking, so the entities it loads are read-only
    /// snapshots.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;

    /// <summary>
    /// Creates a new instance of GetOrgSharedSchemaByIdQueryHandler.
    /// </summary>
    /// <param name="dbContext">The api design db context.</param>
    public GetOrgSharedSchemaByIdQueryHandler(ApiDesignDbContext dbContext) => _dbContext = dbContext;

    /// <summary>
    /// Executes the get org shared schema by id query.
    /// </summary>
    /// <param name="request">The get org shared schema by id query.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The shared schema detail response.</returns>
    public async Task<SharedSchemaDetailDto> Handle(GetOrgSharedSchemaByIdQuery request, CancellationToken cancellationToken)
    {
        // 1. Resolve org library; reject if not found or soft-deleted.
        var library = await _dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // An organization is expected to have at most one live library; FirstOrDefault takes
        // whichever matches first if that rule is broken.
        if (library == null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // 2. Load the schema by public id; reject if missing or soft-deleted.
        var schema = await _dbContext.SharedSchemas
            .AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SharedSchemaPublicId &&
                s.ComponentLibraryId == library.Id &&
                !s.IsDeleted, cancellationToken);

        // The schema lookup is scoped to this organization's library, so a public id from another
        // organization's library also ends here as not found.
        if (schema == null)
            throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        // 3. Count how many usages currently reference this schema.
        var usageCount = await _dbContext.SharedComponentUsages
            .CountAsync(u => u.SharedSchemaId == schema.Id, cancellationToken);

        // RowVersion is sent as Base64 so a client can pass it back as the concurrency token on a
        // later update; the bytes are opaque and must round-trip unchanged.
        return new SharedSchemaDetailDto(
            Id: schema.PublicId,
            Name: schema.Name,
            Description: schema.Description,
            JsonSchema: schema.JsonSchema,
            Version: schema.Version,
            UsedByCount: usageCount,
            CreatedAt: schema.CreatedAt,
            ModifiedAt: schema.ModifiedAt,
            RowVersion: Convert.ToBase64String(schema.RowVersion));
    }
}
