/*
 * Resolves public API documentation by its slug and returns the specification's metadata together
 * with one version's OpenAPI snapshot. Three read-only queries run in order: the specification,
 * then the chosen version, then the list of all public versions for the version picker. Each query
 * bypasses global query filters and excludes soft-deleted rows itself. Failures surface as
 * not-found, forbidden or validation exceptions, each with an error code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentationBySlug;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetDocumentationBySlugQueryHandler : IQueryHandler<GetDocumentationBySlugQuery, DocumentationDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetDocumentationBySlugQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DocumentationDto> Handle(GetDocumentationBySlugQuery request, CancellationToken cancellationToken)
    {
        // Only the listed columns are projected, so the entity is never materialized.
        // IgnoreQueryFilters drops any global filters, so the IsDeleted check must stay explicit.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(s => s.PublicSlug == request.PublicSlug && !s.IsDeleted)
            .Select(s => new
            {
                s.Id, s.PublicId, s.Name, s.Description, s.PublicSlug,
                s.LogoUrl, s.PrimaryColor, s.AccentColor, s.FooterText,
                s.AccessLevel, s.VersioningStrategy
            })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "SLUG_NOT_FOUND");

        // The slug can resolve to a specification and still be refused: any access level other
        // than Public throws here, before versions are read.
        if (spec.AccessLevel != Domain.Enums.DocAccessLevel.Public)
            throw new ForbiddenException("This documentation requires authentication.", "DOCUMENTATION_REQUIRES_AUTH");

        var versionsQuery = _dbContext.SpecVersions
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(v => v.ApiSpecificationId == spec.Id
                && (v.Status == Domain.Enums.VersionStatus.Published || v.Status == Domain.Enums.VersionStatus.Draft)
                && v.PublishTarget == Domain.Enums.PublishTarget.Public
                && !v.IsDeleted);

        // A given version number is matched exactly. Without one, the newest version by
        // PublishedAt is chosen, and drafts can qualify too.
        if (!string.IsNullOrWhiteSpace(request.VersionNumber))
            versionsQuery = versionsQuery.Where(v => v.VersionNumber == request.VersionNumber);
        else
            versionsQuery = versionsQuery.OrderByDescending(v => v.PublishedAt);

        var version = await versionsQuery
            .Select(v => new
            {
                v.PublicId, v.VersionNumber, v.Status, v.PublishTarget,
                v.OpenApiSnapshot, v.PublishedAt
            })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException(
                request.VersionNumber is not null
                    ? $"Version {request.VersionNumber} not found or not publicly available."
                    : "No published version available.",
                "VERSION_NOT_FOUND");

        // A version that exists but has an empty or whitespace snapshot is rejected, because the
        // snapshot is the documentation body.
        if (string.IsNullOrWhiteSpace(version.OpenApiSnapshot))
            throw new ValidationException("Version has no OpenAPI snapshot.", "VERSION_NO_SNAPSHOT");

        DocBrandingDto? branding = null;
        // Branding stays null unless at least one of the four fields is non-blank, so clients can
        // tell that no branding was set.
        if (!string.IsNullOrWhiteSpace(spec.LogoUrl) || !string.IsNullOrWhiteSpace(spec.PrimaryColor)
            || !string.IsNullOrWhiteSpace(spec.AccentColor) || !string.IsNullOrWhiteSpace(spec.FooterText))
        {
            branding = new DocBrandingDto(spec.LogoUrl, spec.PrimaryColor, spec.AccentColor, spec.FooterText);
        }

        // This query repeats the visibility filters but ignores the requested version, so the list
        // covers every public version whatever was asked for.
        var versions = await _dbContext.SpecVersions
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(v => v.ApiSpecificationId == spec.Id
                && (v.Status == Domain.Enums.VersionStatus.Published || v.Status == Domain.Enums.VersionStatus.Draft)
                && v.PublishTarget == Domain.Enums.PublishTarget.Public
                && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Select(v => new DocVersionInfoDto(
                v.VersionNumber,
                v.Status.ToString().ToLowerInvariant(),
                v.Alias,
                v.SunsetAt,
                false))
            .ToListAsync(cancellationToken);

        if (versions.Count > 0)
        {
            // Mark the first published version as latest
            var latestIndex = versions.FindIndex(v => v.Status == "published");
            // The status was lowercased in the projection, which is why it is compared to
            // "published". With the list newest-first as [draft 3.0, published 2.0, published
            // 1.0], index 1 is marked and the draft is skipped.
            if (latestIndex >= 0)
                versions[latestIndex] = versions[latestIndex] with { IsLatest = true };
        }

        // A missing versioning strategy yields a null DTO rather than an empty one.
        var vsDto = spec.VersioningStrategy is not null
            ? new VersioningStrategyDto(
                spec.VersioningStrategy.StrategyType,
                spec.VersioningStrategy.ParameterName,
                spec.VersioningStrategy.UrlPattern,
                spec.VersioningStrategy.DefaultBehavior,
                spec.VersioningStrategy.StrictMode)
            : null;

        return new DocumentationDto(
            spec.PublicId,
            spec.Name,
            version.PublicId,
            version.VersionNumber,
            spec.Description,
            version.OpenApiSnapshot,
            version.PublishTarget?.ToString() ?? "Public",
            version.PublishedAt ?? DateTime.UtcNow,
            spec.PublicSlug,
            branding,
            vsDto,
            versions);
    }
}
