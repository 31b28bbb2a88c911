/*
 * Returns an organization's mock server defaults as a DTO, creating and saving a default record
 * the first time one is requested. Handle looks up the record, falls back to re-reading it if the
 * insert fails, and passes it to MapToDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetOrgMockServerDefaults;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetOrgMockServerDefaultsQueryHandler(MockServerDbContext dbContext)
    : IQueryHandler<GetOrgMockServerDefaultsQuery, OrgMockServerDefaultsDto>
{
    public async Task<OrgMockServerDefaultsDto> Handle(GetOrgMockServerDefaultsQuery request, CancellationToken cancellationToken)
    {
        var defaults = await dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);

        if (defaults is null)
        {
            defaults = OrgMockServerDefaults.CreateDefault(request.OrganizationId);
            dbContext.OrgMockServerDefaults.Add(defaults);
            // When the insert fails, the new entity is detached so it no longer sits in the
            // context as pending, and the row already stored for the organization is read back;
            // FirstAsync throws if there is none.
            try { await dbContext.SaveChangesAsync(cancellationToken); }
            catch (DbUpdateException) { dbContext.Entry(defaults).State = EntityState.Detached; defaults = await dbContext.OrgMockServerDefaults.FirstAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken); }
        }

        return MapToDto(defaults);
    }

    private static OrgMockServerDefaultsDto MapToDto(OrgMockServerDefaults defaults)
    {
        // Enum values go out as camelCase names, so a member named UtcOffset becomes utcOffset,
        // and the row version bytes go out as a Base64 string.
        return new OrgMockServerDefaultsDto(
            defaults.PublicId,
            defaults.FakerLocale,
            System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(defaults.DefaultTimeFormat.ToString()),
            defaults.DefaultTimeZone,
            System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(defaults.DefaultMockType.ToString()),
            defaults.BuiltInMatchingEnabled,
            defaults.CreatedAt,
            defaults.ModifiedAt,
            Convert.ToBase64String(defaults.RowVersion));
    }
}
