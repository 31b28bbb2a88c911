/*
 * Returns a spec's promotion history within one project, newest first, optionally limited to one
 * environment. The project and spec are resolved from public ids first, and a missing or deleted
 * spec fails with not-found. Environments come from the projects module and are indexed by
 * internal id. Promotion rows are read without tracking, then joined in memory with that
 * environment index, a map of this spec's version ids to public ids, and the resolved promoters to
 * build the DTOs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecPromotions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

// Per-environment promotion history for one spec, newest first.
public class GetSpecPromotionsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IProjectsModule projectsModule,
    IIdentityModule identityModule)
    : IQueryHandler<GetSpecPromotionsQuery, IReadOnlyList<SpecPromotionDto>>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;
    private readonly IProjectsModule _projectsModule = projectsModule;
    private readonly IIdentityModule _identityModule = identityModule;

    public async Task<IReadOnlyList<SpecPromotionDto>> Handle(GetSpecPromotionsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Casting to nullable long makes a missing row come back as null instead of 0, so the
        // null-coalescing throw fires only when no live spec with that public id exists in this
        // project.
        var specId = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Keyed by internal id for the lookups during mapping; ToDictionary throws if two
        // environments share an id.
        var environments = (await _projectsModule.GetEnvironmentsForProjectAsync(projectId, cancellationToken))
            .ToDictionary(e => e.Id);

        long? envId = null;
        if (request.EnvironmentPublicId.HasValue)
        {
            // The environment is matched only among this project's environments, so a public id
            // belonging to another project also yields ENVIRONMENT_NOT_FOUND.
            var env = environments.Values.FirstOrDefault(e => e.PublicId == request.EnvironmentPublicId.Value)
                ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
            envId = env.Id;
        }

        var query = _dbContext.SpecPromotions
            .AsNoTracking()
            .Where(p => p.ApiSpecificationId == specId && p.ProjectId == projectId);

        if (envId.HasValue)
            query = query.Where(p => p.EnvironmentId == envId.Value);

        // The page size is clamped to 1–200: a Take of 0 becomes 1 and 500 becomes 200.
        var rows = await query
            .OrderByDescending(p => p.PromotedAt)
            .Take(Math.Clamp(request.Take, 1, 200))
            .Select(p => new
            {
                p.PublicId,
                p.EnvironmentId,
                p.SpecVersionId,
                p.VersionNumber,
                p.Source,
                p.FrozeVersion,
                p.IsRollback,
                p.PromotedAt,
                p.PromotedBy
            })
            .ToListAsync(cancellationToken);

        // Map version ids of this spec to their public ids.
        var versionPublicIds = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId)
            .Select(v => new { v.Id, v.PublicId })
            .ToDictionaryAsync(v => v.Id, v => v.PublicId, cancellationToken);

        var promoters = await UserPublicIdLookup.ResolveUsersAsync(_identityModule, rows.Select(p => p.PromotedBy), cancellationToken);

        // Rows whose environment is not among the project's environments are dropped after the
        // Take, so fewer rows than requested may come back; a version id absent from the map
        // yields the default value instead of throwing.
        return rows
            .Where(p => environments.ContainsKey(p.EnvironmentId))
            .Select(p => new SpecPromotionDto(
                p.PublicId,
                environments[p.EnvironmentId].PublicId,
                environments[p.EnvironmentId].Name,
                versionPublicIds.GetValueOrDefault(p.SpecVersionId),
                p.VersionNumber,
                p.Source,
                p.FrozeVersion,
                p.IsRollback,
                p.PromotedAt,
                UserPublicIdLookup.PublicIdOrNull(promoters, p.PromotedBy)))
            .ToList();
    }
}
