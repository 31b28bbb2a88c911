/*
 * Resolves a public slug to a public, non-deleted API specification, then lists that
 * specification's publicly targeted published or deprecated versions, newest first. The most
 * recent published version is flagged as latest. Unknown or non-public slugs raise a not-found
 * error.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetPublicVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="GetPublicVersionsQuery"/> by consulting the version table and computing the current
/// version from the most recently published entry.
/// </summary>
public class GetPublicVersionsQueryHandler(ApiDesignDbContext dbContext)
    : IQueryHandler<GetPublicVersionsQuery, PublicVersionListDto>
{
    /// <inheritdoc />
    public async Task<PublicVersionListDto> Handle(
        GetPublicVersionsQuery request, CancellationToken cancellationToken)
    {
        // Global query filters are bypassed, so deletion and public access are checked explicitly
        // in the Where. Only the Id is projected because the next query needs nothing else.
        var spec = await dbContext.ApiSpecifications
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(s => s.PublicSlug == request.PublicSlug
                     && s.AccessLevel == Domain.Enums.DocAccessLevel.Public
                     && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing, non-public or deleted specification all produce the same error and code.
        if (spec is null)
            throw new NotFoundException("API not found.", "SLUG_NOT_FOUND");

        // Ordering uses the stored PublishedAt column. The current-UTC substitute applies only to
        // the projected value, so null dates sort wherever the database puts nulls.
        var versions = await dbContext.SpecVersions
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id
                     && (v.Status == Domain.Enums.VersionStatus.Published
                       || v.Status == Domain.Enums.VersionStatus.Deprecated)
                     && v.PublishTarget == Domain.Enums.PublishTarget.Public
                     && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Select(v => new
            {
                v.VersionNumber,
                Status = v.Status.ToString(),
                PublishedAt = v.PublishedAt ?? DateTime.UtcNow,
                v.Alias,
                v.SunsetAt,
            })
            .ToListAsync(cancellationToken);

        // Because the list is sorted descending, the first Published entry is the newest. For
        // example, [2.0 Deprecated, 1.5 Published, 1.0 Published] yields 1.5.
        var latestPublishedVersion = versions.FirstOrDefault(v => v.Status == "Published");

        // IsLatest requires both a matching number and Published status, so a deprecated entry
        // with the same number is not flagged. If nothing is Published, no entry is flagged.
        return new PublicVersionListDto(
            versions.Select(v => new PublicVersionDto(
                v.VersionNumber,
                v.Status,
                v.PublishedAt,
                IsLatest: latestPublishedVersion is not null
                           && v.VersionNumber == latestPublishedVersion.VersionNumber
                           && v.Status == "Published",
                v.Alias,
                v.SunsetAt)).ToList());
    }
}
