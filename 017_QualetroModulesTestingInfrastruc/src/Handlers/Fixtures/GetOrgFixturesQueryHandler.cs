/*
 * Reads one page of an organization's non-deleted fixtures, optionally narrowed by a tag filter,
 * and returns it with the full match count. The filtered query is counted first, then sorted by
 * name and paged, and each loaded entity is mapped through the shared helper with the content
 * service.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetOrgFixtures;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

/// <summary>
/// Lists organization-owned fixtures with optional tag filtering.
/// </summary>
public class GetOrgFixturesQueryHandler : IQueryHandler<GetOrgFixturesQuery, FixtureListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IFixtureContentService _contentService;

    public GetOrgFixturesQueryHandler(TestingDbContext dbContext, IFixtureContentService contentService)
    {
        _dbContext = dbContext;
        _contentService = contentService;
    }

    public async Task<FixtureListDto> Handle(GetOrgFixturesQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.Fixtures
            .AsNoTracking()
            .Where(f => (int)f.OwnerType == (int)FixtureOwnerType.Organization
                && f.OwnerId == request.OrganizationId
                && !f.IsDeleted);

        // A null, empty or whitespace-only filter adds no tag condition; otherwise surrounding
        // spaces are trimmed, so " smoke " is matched as "smoke".
        if (!string.IsNullOrWhiteSpace(request.TagFilter))
        {
            var tag = request.TagFilter.Trim();
            query = query.Where(f => f.Tags != null && f.Tags.Contains(tag));
        }

        // Counted before Skip and Take, so the total covers every match and not just the returned
        // page.
        var totalCount = await query.CountAsync(cancellationToken);

        // With Skip 20 and Take 10 this returns the 21st to 30th fixtures in name order.
        var items = await query
            .OrderBy(f => f.Name)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        var dtos = items.Select(f => FixtureHandlerHelpers.ToListDto(f, _contentService)).ToList();

        return new FixtureListDto(dtos, totalCount);
    }
}
