using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecEnvironmentPins;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Reads pins for one specification across two module databases, and writes nothing.
/// </summary>
public class GetSpecEnvironmentPinsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IProjectsModule projectsModule
) : IQueryHandler<GetSpecEnvironmentPinsQuery, IReadOnlyList<EnvironmentPinDto>>
{
    public async Task<IReadOnlyList<EnvironmentPinDto>> Handle(
        GetSpecEnvironmentPinsQuery request, CancellationToken cancellationToken)
    {
        // Resolves the project within the caller's organization first; every later query filters
        // on this internal id.
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // A single query carries both the public id and the project filter, so a
        // spec belonging to another project reads as not found.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId
                        && s.ProjectId == projectId
                        && !s.IsDeleted)
            .Select(s => new { s.Id, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Pins are stored as spec-version ids, but the wire format is public ids -
        // join the version in so the DTO carries its public id.
        var pins = await dbContext.EnvironmentSpecPins
            .AsNoTracking()
            .Where(p => p.ApiSpecificationId == spec.Id && p.ProjectId == projectId)
            .Join(
                dbContext.SpecVersions.AsNoTracking(),
                pin => pin.SpecVersionId,
                version => version.Id,
                (pin, version) => new
                {
                    pin.EnvironmentId,
                    pin.Source,
                    pin.PinnedAt,
                    VersionPublicId = version.PublicId,
                    version.VersionNumber,
                    version.Status
                })
            .ToListAsync(cancellationToken);

        // An empty list is a valid answer: the spec exists but is pinned nowhere.
        if (pins.Count == 0)
            return [];

        // Environments are fetched only after pins exist, so a spec with no pins never calls the
        // projects module.
        var environments = (await projectsModule.GetEnvironmentsForProjectAsync(projectId, cancellationToken))
            .ToDictionary(e => e.Id);

        // Sorting happens in memory on the environment name, since names come from the projects
        // module rather than the database.
        return pins
            // A pin whose environment role is no longer among the project's
            // environments is omitted.
            .Where(p => environments.ContainsKey(p.EnvironmentId))
            .Select(p =>
            {
                // Indexing cannot throw here because the filter above kept only pins whose
                // environment id is a key.
                var env = environments[p.EnvironmentId];
                var specPublicId = spec.PublicId;

                // A version is frozen unless it is still mutable (Draft or Review), as
                // SpecVersion.IsMutable says.
                return new EnvironmentPinDto(
                    env.PublicId, env.Name,
                    specPublicId, p.VersionPublicId, p.VersionNumber, p.Status is not (VersionStatus.Draft or VersionStatus.Review),
                    p.Source, p.PinnedAt);
            })
            .OrderBy(p => p.EnvironmentName)
            .ToList();
    }
}
