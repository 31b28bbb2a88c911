/*
 * Lists an organization's shared schemas with two read-only queries: first its non-deleted
 * component library, then that library's non-deleted schemas sorted by name. The rows are turned
 * into DTOs in memory.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedSchemas;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgSharedSchemasQueryHandler(
    ApiDesignDbContext dbContext
) : IQueryHandler<GetOrgSharedSchemasQuery, SharedSchemaListDto>
{
    public async Task<SharedSchemaListDto> Handle(GetOrgSharedSchemasQuery request, CancellationToken cancellationToken)
    {
        // Only the library Id is fetched; if several non-deleted libraries match,
        // FirstOrDefaultAsync takes one with no ordering applied.
        var library = await dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // If there is no library, the result is an empty list with a total of 0 rather than an
        // error.
        if (library is null)
            return new SharedSchemaListDto([], 0);

        var schemas = await dbContext.SharedSchemas
            .AsNoTracking()
            .Where(s => s.ComponentLibraryId == library.Id && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                s.PublicId, s.Name, s.Description, s.Version, s.JsonSchema,
                s.CreatedAt, s.ModifiedAt, s.RowVersion,
            })
            .ToListAsync(cancellationToken);

        // This runs after ToListAsync, so the Base64 encoding of RowVersion and the kind detection
        // from JsonSchema happen in memory; JsonSchema itself is not returned.
        var items = schemas.Select(s => new SharedSchemaDto(
            s.PublicId, s.Name, s.Description, s.Version, s.CreatedAt, s.ModifiedAt,
            Convert.ToBase64String(s.RowVersion), SchemaKindDetector.DetectSchemaKind(s.JsonSchema)
        )).ToList();

        // The total is just the item count, since nothing is paged.
        return new SharedSchemaListDto(items, items.Count);
    }
}
