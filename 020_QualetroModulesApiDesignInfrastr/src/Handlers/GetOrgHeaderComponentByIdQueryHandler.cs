/*
 * Loads one organization-level header component by public id and organization, and returns it as a
 * detail DTO. The query projects only the needed columns without change tracking, and the handler
 * then turns the schema type enum and the row-version bytes into strings.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderComponentById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgHeaderComponentByIdQueryHandler(ApiDesignDbContext dbContext)
    : IQueryHandler<GetOrgHeaderComponentByIdQuery, HeaderComponentDetailDto>
{
    public async Task<HeaderComponentDetailDto> Handle(
        GetOrgHeaderComponentByIdQuery request, CancellationToken cancellationToken)
    {
        // A component that exists but belongs to another organization, has a different owner level
        // or is soft-deleted fails this filter and ends as not found.
        var row = await dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => h.PublicId == request.HeaderComponentPublicId
                     && h.OrganizationId == request.OrganizationId
                     && h.OwnerLevel == HeaderComponentOwnerLevel.Organization && !h.IsDeleted)
            .Select(h => new
            {
                h.PublicId, h.Name, h.Required, h.Description,
                h.SchemaType, h.SchemaFormat, h.Example, h.DefaultValue, h.IsDeprecated,
                h.CreatedAt, h.ModifiedAt, h.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (row is null)
        {
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");
        }

        return new HeaderComponentDetailDto(
            row.PublicId,
            row.Name,
            row.Required,
            row.Description,
            row.SchemaType.ToString().ToLowerInvariant(),
            row.SchemaFormat,
            SchemaId: null,
            SchemaName: null,
            row.Example,
            row.DefaultValue,
            row.IsDeprecated,
            row.CreatedAt,
            row.ModifiedAt,
            Convert.ToBase64String(row.RowVersion));
    }
}
