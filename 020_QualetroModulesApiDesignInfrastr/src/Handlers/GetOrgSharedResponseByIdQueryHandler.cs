/*
 * Returns one shared response, found by its public id inside the requesting organization's
 * component library, as a detail DTO that also carries how many usages point to it. It runs three
 * queries in order: find the organization's non-deleted library id, find the non-deleted response
 * in that library, then count its usages. A missing library or response throws NotFoundException
 * with its own error code, before any later query runs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedResponseById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgSharedResponseByIdQueryHandler
    : IQueryHandler<GetOrgSharedResponseByIdQuery, SharedResponseDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetOrgSharedResponseByIdQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SharedResponseDetailDto> Handle(
        GetOrgSharedResponseByIdQuery request, CancellationToken cancellationToken)
    {
        // Only the Id is projected, so just that column is read; if several non-deleted libraries
        // match, whichever row comes back first is used.
        var library = await _dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(l => l.OrganizationId == request.OrganizationId
                     && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
            throw new NotFoundException(
                "Component library not found.",
                "LIBRARY_NOT_FOUND");

        // Filtering on the library id as well as the public id makes a response from another
        // organization's library come back as not found.
        var response = await _dbContext.SharedResponses
            .AsNoTracking()
            .FirstOrDefaultAsync(
                r => r.PublicId == request.SharedResponsePublicId
                  && r.ComponentLibraryId == library.Id
                  && !r.IsDeleted,
                cancellationToken);

        if (response is null)
            throw new NotFoundException(
                "Shared response not found.",
                "SHARED_RESPONSE_NOT_FOUND");

        // Counts usage rows by the response's internal id rather than its public id; with no
        // usages this yields 0.
        var usageCount = await _dbContext.SharedComponentUsages
            .CountAsync(u => u.SharedResponseId == response.Id, cancellationToken);

        // RowVersion bytes are Base64-encoded so the concurrency token can be returned as a
        // string.
        return new SharedResponseDetailDto(
            Id: response.PublicId,
            Name: response.Name,
            Description: response.Description,
            ContentType: response.ContentType,
            SchemaJson: response.SchemaJson,
            Headers: response.Headers,
            Example: response.Example,
            Version: response.Version,
            UsedByCount: usageCount,
            CreatedAt: response.CreatedAt,
            ModifiedAt: response.ModifiedAt,
            RowVersion: Convert.ToBase64String(response.RowVersion));
    }
}
