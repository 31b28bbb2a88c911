/*
 * Picks the OpenAPI snapshot that documentation should show for a non-deleted API specification.
 * It uses the version pinned to the project's docs-source environment when a usable pin exists,
 * and otherwise falls back to the published snapshot.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.Projects.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule
{
    public async Task<PublishedSpecSnapshotDto?> GetDocsSpecSnapshotAsync(long specId, CancellationToken cancellationToken = default)
    {
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == specId && !s.IsDeleted)
            .Select(s => new { s.Id, s.Name, s.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing or soft-deleted spec yields null before the projects module is queried.
        if (spec == null)
            return null;

        var environmentRoles = await _projectsModule.GetEnvironmentsForProjectAsync(spec.ProjectId, cancellationToken);
        // Only the first environment flagged as docs source counts, so if several are flagged the
        // projects module's ordering decides which one.
        var docsSource = environmentRoles.FirstOrDefault(e => e.IsDocsSource);
        if (docsSource == null)
            return await GetPublishedSpecSnapshotAsync(specId, cancellationToken);

        var pin = await _dbContext.EnvironmentSpecPins
            .AsNoTracking()
            .Where(p => p.EnvironmentId == docsSource.Id && p.ApiSpecificationId == specId)
            .Join(
                _dbContext.SpecVersions.AsNoTracking(),
                pin => pin.SpecVersionId,
                version => version.Id,
                (pin, version) => new
                {
                    version.Id,
                    version.VersionNumber,
                    version.OpenApiSnapshot,
                    version.IsDeleted
                })
            .FirstOrDefaultAsync(cancellationToken);

        // A pin whose version is deleted or has an empty snapshot is treated like no pin, so docs
        // fall back rather than show an empty spec.
        if (pin == null || pin.IsDeleted || string.IsNullOrEmpty(pin.OpenApiSnapshot))
            return await GetPublishedSpecSnapshotAsync(specId, cancellationToken);

        // The id and name come from the spec row, while the version id, number and snapshot come
        // from the pinned version.
        return new PublishedSpecSnapshotDto(spec.Id, pin.Id, pin.VersionNumber, spec.Name, pin.OpenApiSnapshot);
    }
}
