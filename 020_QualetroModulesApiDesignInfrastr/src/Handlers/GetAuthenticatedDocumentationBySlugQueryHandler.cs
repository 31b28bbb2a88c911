/*
 * Builds the documentation payload for an API specification that is looked up by its public slug
 * within one organization. It first loads the organization's non-deleted project IDs from the
 * projects context. It then finds a non-deleted spec in those projects and picks one doc-eligible
 * version. From these it assembles branding, the version list and the versioning strategy into a
 * DocumentationDto. Lookup failures throw NotFoundException and a version without a snapshot
 * throws ValidationException.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetAuthenticatedDocumentationBySlug;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Reads from two separate DbContexts, so project scoping is done by carrying an in-memory ID list
/// from one into the other.
/// </summary>
public class GetAuthenticatedDocumentationBySlugQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetAuthenticatedDocumentationBySlugQuery, DocumentationDto>
{
    public async Task<DocumentationDto> Handle(GetAuthenticatedDocumentationBySlugQuery request, CancellationToken cancellationToken)
    {
        // Resolve project IDs for the org
        var orgProjectIds = await projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // An organization with no live projects fails with the same message and code as an unknown
        // slug, so callers cannot tell the two cases apart.
        if (orgProjectIds.Count == 0)
        {
            throw new NotFoundException("Documentation not found.", "SLUG_NOT_FOUND");
        }

        // Contains on the local ID list is translated by EF Core into a SQL IN filter, which
        // limits the slug match to this organization's projects.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicSlug == request.PublicSlug
                && orgProjectIds.Contains(s.ProjectId)
                && !s.IsDeleted)
            .Select(s => new
            {
                s.Id,
                s.PublicId,
                s.Name,
                s.Description,
                s.PublicSlug,
                s.LogoUrl,
                s.PrimaryColor,
                s.AccentColor,
                s.FooterText,
                s.AccessLevel,
                s.VersioningStrategy
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("Documentation not found.", "SLUG_NOT_FOUND");
        }

        // Resolve version
        var versionQuery = dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id
                && (v.Status == VersionStatus.Published || v.Status == VersionStatus.Deprecated)
                && v.PublishTarget != null
                && v.PublishTarget != PublishTarget.ExportOnly);

        // A requested version number is matched exactly. Otherwise versions are sorted newest
        // PublishedAt first, so FirstOrDefault returns the most recently published or deprecated
        // version.
        if (!string.IsNullOrWhiteSpace(request.VersionNumber))
        {
            versionQuery = versionQuery.Where(v => v.VersionNumber == request.VersionNumber);
        }
        else
        {
            // Get latest published/deprecated
            versionQuery = versionQuery.OrderByDescending(v => v.PublishedAt);
        }

        var latestVersion = await versionQuery
            .Select(v => new
            {
                v.PublicId,
                v.VersionNumber,
                v.Status,
                v.PublishTarget,
                v.OpenApiSnapshot,
                v.PublishedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (latestVersion is null)
        {
            // The message names the requested version when one was given, otherwise it reports
            // that nothing is published.
            throw new NotFoundException(
                request.VersionNumber is not null
                    ? $"Version {request.VersionNumber} not found."
                    : "No published version available.",
                "VERSION_NOT_FOUND");
        }

        // A version found without a snapshot is reported as a validation error rather than as not
        // found.
        if (string.IsNullOrWhiteSpace(latestVersion.OpenApiSnapshot))
        {
            throw new ValidationException("Version has no OpenAPI snapshot.", "VERSION_NO_SNAPSHOT");
        }

        // Resolve branding
        DocBrandingDto? brandingDto = null;
        // Branding is returned only when at least one field is non-blank. For example, if only
        // FooterText is set, the DTO carries that text and the other three stored values, and if
        // none are set brandingDto stays null.
        if (!string.IsNullOrWhiteSpace(spec.LogoUrl)
            || !string.IsNullOrWhiteSpace(spec.PrimaryColor)
            || !string.IsNullOrWhiteSpace(spec.AccentColor)
            || !string.IsNullOrWhiteSpace(spec.FooterText))
        {
            brandingDto = new DocBrandingDto(
                spec.LogoUrl,
                spec.PrimaryColor,
                spec.AccentColor,
                spec.FooterText);
        }

        // Resolve version info
        var publishTarget = latestVersion.PublishTarget switch
        {
            PublishTarget.Internal => "internal",
            PublishTarget.Public => "public",
            _ => "internal",
        };

        // Get all doc-available versions for version badge
        var allVersions = await dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id
                && (v.Status == VersionStatus.Published || v.Status == VersionStatus.Deprecated)
                && v.PublishTarget != null
                && v.PublishTarget != PublishTarget.ExportOnly
                && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Select(v => new DocVersionInfoDto(
                v.VersionNumber,
                v.Status.ToString().ToLowerInvariant(),
                v.Alias,
                v.SunsetAt,
                IsLatest: false))
            .ToListAsync(cancellationToken);

        // Mark the latest as IsLatest
        if (allVersions.Count > 0)
        {
            // The list is ordered newest first and Status is the lowercased enum name, so this
            // finds the newest Published entry and skips deprecated ones. For [2.0 deprecated, 1.5
            // published, 1.0 published], 1.5 is flagged. This can differ from the version returned
            // above.
            var latestIndex = allVersions.FindIndex(v =>
                v.Status == "published");
            if (latestIndex >= 0)
            {
                // The with expression yields a modified copy, which replaces the list element in
                // place.
                allVersions[latestIndex] = allVersions[latestIndex] with { IsLatest = true };
            }
        }

        // Resolve versioning strategy
        VersioningStrategyDto? versioningDto = spec.VersioningStrategy is not null
            ? new VersioningStrategyDto(
                spec.VersioningStrategy.StrategyType,
                spec.VersioningStrategy.ParameterName,
                spec.VersioningStrategy.UrlPattern,
                spec.VersioningStrategy.DefaultBehavior,
                spec.VersioningStrategy.StrictMode)
            : null;

        // publishTarget is "public" only for PublishTarget.Public and "internal" otherwise. A
        // missing PublishedAt falls back to the current UTC time, so that value can change between
        // calls.
        return new DocumentationDto(
            spec.PublicId,
            spec.Name,
            latestVersion.PublicId,
            latestVersion.VersionNumber,
            spec.Description,
            latestVersion.OpenApiSnapshot,
            publishTarget,
            latestVersion.PublishedAt ?? DateTime.UtcNow,
            spec.PublicSlug,
            brandingDto,
            versioningDto,
            allVersions);
    }
}
