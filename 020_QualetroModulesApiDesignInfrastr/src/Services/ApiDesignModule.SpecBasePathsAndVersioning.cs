/*
 * Answers lookups about API specifications scoped to an organization or a project, reading both
 * the projects store and the specifications store without change tracking. Organization-scoped
 * lookups first collect the ids of the organization's non-deleted projects, then filter
 * non-deleted specifications by those ids. When the organization has no projects, they return
 * early. The spec/organization pair adds the organization's public id taken from the current user
 * context.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule
{
    // ── IApiDesignLookup ──────────────────────────────────────────

    public async Task<IReadOnlyList<SpecBasePathDto>> GetSpecsWithBasePathAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        // The project ids are materialized first so the specification query, on a different
        // context, can filter with Contains.
        var projectIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // With no projects there can be no specs, so the second query is skipped.
        if (projectIds.Count == 0)
            return [];

        // A null base path becomes an empty string, so every returned entry carries a non-null
        // path.
        return await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new SpecBasePathDto(s.Id, s.ProjectId, s.BasePath ?? string.Empty))
            .ToListAsync(cancellationToken);
    }

    // ── IApiDesignSpecMetadata ────────────────────────────────────

    public async Task<VersioningDisciplineDto> GetVersioningDisciplineAsync(long projectId, CancellationToken cancellationToken = default)
    {
        // Only the id and whether a strategy is set are loaded, so the strategy count needs no
        // further query.
        var specs = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id, HasVersioningStrategy = s.VersioningStrategy != null })
            .ToListAsync(cancellationToken);

        // A project with no live specs reports all-zero counts and skips the version query.
        if (specs.Count == 0)
            return new VersioningDisciplineDto(0, 0, 0);

        var specIds = specs.Select(s => s.Id).ToList();

        // Distinct counts each spec once however many published versions it has; spec A with two
        // published versions and spec B with one gives 2.
        var specIdsWithVersions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId)
                && v.Status == VersionStatus.Published
                && !v.IsDeleted)
            .Select(v => v.ApiSpecificationId)
            .Distinct()
            .CountAsync(cancellationToken);

        return new VersioningDisciplineDto(
            TotalSpecs: specs.Count,
            SpecsWithPublishedVersion: specIdsWithVersions,
            SpecsUsingVersioningStrategy: specs.Count(s => s.HasVersioningStrategy));
    }

    // ── IApiDesignSpecMetadata ────────────────────────────────────

    public async Task<(Guid SpecPublicId, Guid OrganizationPublicId)?> GetSpecPublicIdPairAsync(
        long organizationId,
        Guid specPublicId,
        CancellationToken cancellationToken = default)
    {
        var projectIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // An organization without projects gives null, the same result as an unmatched spec.
        if (projectIds.Count == 0)
            return null;

        // The cast to Guid? makes a missing row come back as null rather than Guid.Empty; matching
        // on project ids rejects specs of other organizations.
        var publicId = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => (Guid?)s.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // The organization id is resolved only after a match and is Guid.Empty unless
        // organizationId is the caller's current organization.
        return publicId is null
            ? null
            : (publicId.Value, await GetOrganizationPublicIdAsync(organizationId, cancellationToken));
    }

    /// <summary>
    /// The organization's public id. Organizations live in the Identity module, which this module
    /// reaches only through the caller's context; an organization other than the caller's current
    /// one resolves to <see cref="Guid.Empty"/>.
    /// </summary>
    private Task<Guid> GetOrganizationPublicIdAsync(long organizationId, CancellationToken cancellationToken)
        => Task.FromResult(_currentUser.CurrentOrganizationId == organizationId
            ? _currentUser.CurrentOrganizationPublicId ?? Guid.Empty
            : Guid.Empty);
}
