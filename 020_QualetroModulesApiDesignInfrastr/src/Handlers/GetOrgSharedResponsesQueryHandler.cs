using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedResponses;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Returns all shared responses in the default component library of the given org.
/// Used to populate the schema selector in the response editor.
/// Filters by <c>OrganizationId</c> to enforce tenant isolation.
/// </summary>
public class GetOrgSharedResponsesQueryHandler : IQueryHandler<GetOrgSharedResponsesQuery, SharedResponseListDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetOrgSharedResponsesQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Read-only: both queries use AsNoTracking. Items are sorted by name, and deleted responses
    /// are excluded.
    /// </summary>
    public async Task<SharedResponseListDto> Handle(GetOrgSharedResponsesQuery request, CancellationToken cancellationToken)
    {
        // Find the org's default (non-deleted) library.
        var library = await _dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // An organization with no non-deleted library yields an empty list with a zero count
        // rather than null.
        if (library is null)
            return new SharedResponseListDto([], 0);

        // The responses query is filtered only by library id, so tenant scoping depends on the
        // organization filter on the library lookup above.
        var items = await _dbContext.SharedResponses
            .AsNoTracking()
            .Where(r => r.ComponentLibraryId == library.Id && !r.IsDeleted)
            .OrderBy(r => r.Name)
            .Select(r => new SharedResponseDto(
                r.PublicId,
                r.Name,
                r.Description,
                r.ContentType,
                r.Version,
                r.CreatedAt,
                r.ModifiedAt,
                Convert.ToBase64String(r.RowVersion)))
            .ToListAsync(cancellationToken);

        // The count equals the number of returned items, since the list is not paged.
        return new SharedResponseListDto(items, items.Count);
    }
}
