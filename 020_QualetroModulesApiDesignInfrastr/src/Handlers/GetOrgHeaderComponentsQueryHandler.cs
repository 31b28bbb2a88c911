/*
 * Returns an organization's non-deleted headers whose owner level is 0, ordered by name, as a list
 * DTO with a count. The database query fetches only the needed columns, and string conversion
 * happens after the rows are loaded.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handler: query components at owner_level = 0 scoped to the org.
/// Returns the org-wide canonical header pool.
/// </summary>
public class GetOrgHeaderComponentsQueryHandler(ApiDesignDbContext dbContext)
    : IQueryHandler<GetOrgHeaderComponentsQuery, HeaderComponentListDto>
{
    public async Task<HeaderComponentListDto> Handle(
        GetOrgHeaderComponentsQuery request, CancellationToken cancellationToken)
    {
        // Rows are read-only here, so change tracking is skipped. Deprecated headers are kept and
        // carry their flag, while soft-deleted ones are filtered out.
        var rows = await dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => h.OrganizationId == request.OrganizationId
                     && h.OwnerLevel == 0
                     && !h.IsDeleted)
            .OrderBy(h => h.Name)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType,
                h.CreatedAt,
                h.ModifiedAt,
                h.IsDeprecated,
                h.RowVersion
            })
            .ToListAsync(cancellationToken);

        // This runs in memory on the loaded rows. The enum name is lowercased, and the row version
        // bytes become Base64 text.
        var handlers = rows
            .Select(h => new HeaderComponentDto(
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType.ToString().ToLowerInvariant(),
                h.CreatedAt,
                h.ModifiedAt,
                h.IsDeprecated,
                Convert.ToBase64String(h.RowVersion)))
            .ToList();

        // The count always equals the list length, so no matches give an empty list and 0.
        return new HeaderComponentListDto(handlers, handlers.Count);
    }
}
