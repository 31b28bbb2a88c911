/*
 * Lists public API specifications a page at a time across all tenants. Handle counts the matching
 * specs, loads one name-ordered page, then loads the published public versions of just those specs
 * along with an endpoint count for each. For every spec it keeps the version with the latest
 * PublishedAt, and it pairs each page entry with that version. Specs with no such version are
 * dropped from the items, but the total still counts them.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetPublicApis;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetPublicApisQueryHandler : IQueryHandler<GetPublicApisQuery, PublicApiListDto>
{
    /// <summary>
    /// The context is only read here, through untracked queries.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;

    public GetPublicApisQueryHandler(ApiDesignDbContext dbContext) => _dbContext = dbContext;

    public async Task<PublicApiListDto> Handle(
        GetPublicApisQuery request,
        CancellationToken cancellationToken)
    {
        // Query filters are bypassed — this is a public/cross-tenant query.
        var specs = _dbContext.ApiSpecifications
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(s => s.AccessLevel == DocAccessLevel.Public && s.PublicSlug != null && !s.IsDeleted);

        // The count is taken before paging, so it covers every matching spec rather than only the
        // current page.
        var totalCount = await specs.CountAsync(cancellationToken);

        // Returning here skips both later queries when no spec is public.
        if (totalCount == 0)
            return new PublicApiListDto(Array.Empty<PublicApiSummaryDto>(), 0);

        // Fetch the page of public specs (server-side)
        var specList = await specs
            .OrderBy(s => s.Name)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.Id,
                Slug = s.PublicSlug!,
                s.Name,
                s.Description,
                s.LogoUrl
            })
            .ToListAsync(cancellationToken);

        // Paging past the end gives an empty page but keeps the real total; for example, Skip 40
        // with 25 matching specs returns no items and a total of 25.
        if (specList.Count == 0)
            return new PublicApiListDto(Array.Empty<PublicApiSummaryDto>(), totalCount);

        // These ids limit the version query to this page's specs. That query counts only endpoints
        // that are not deleted and have no BranchId.
        var specIds = specList.Select(s => s.Id).ToList();

        // Fetch the public versions of these specs in one server-side query; the latest of each
        // spec is picked in memory (the SQLite stand-in can't translate it with the count).
        var latestVersionData = (await _dbContext.SpecVersions
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId)
                && (int)v.Status == (int)VersionStatus.Published
                && v.PublishTarget == PublishTarget.Public
                && !v.IsDeleted)
            .Select(v => new
            {
                SpecId = v.ApiSpecificationId,
                VersionId = v.Id,
                VersionNumber = v.VersionNumber,
                PublishedAt = v.PublishedAt,
                EndpointCount = _dbContext.Endpoints
                    .Count(e => e.SpecVersionId == v.Id && e.BranchId == null && !e.IsDeleted)
            })
            .ToListAsync(cancellationToken))
            .GroupBy(x => x.SpecId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.PublishedAt).First());

        var items = specList
            .Select(spec =>
            {
                // A spec with no published public version maps to null here and is filtered out
                // below. Because of this, a page can hold fewer than Take items even when more
                // specs remain.
                if (!latestVersionData.TryGetValue(spec.Id, out var versionInfo))
                    return null;

                return new PublicApiSummaryDto(
                    spec.Slug,
                    spec.Name,
                    spec.Description,
                    versionInfo.VersionNumber,
                    versionInfo.PublishedAt,
                    spec.LogoUrl,
                    versionInfo.EndpointCount);
            })
            .Where(item => item != null)
            .Cast<PublicApiSummaryDto>()
            .ToList();

        // The total comes from the spec count, so it can exceed the number of items that could
        // ever be listed.
        return new PublicApiListDto(items, totalCount);
    }
}
