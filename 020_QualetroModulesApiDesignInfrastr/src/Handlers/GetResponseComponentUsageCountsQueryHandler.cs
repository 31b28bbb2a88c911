/*
 * Resolves the project from its public id, checks that the specification belongs to it and, when a
 * version public id is given, that the version belongs to that specification. It then counts, for
 * each response component, how many non-deleted endpoint responses reference it. One grouped query
 * does the counting, limited to responses whose endpoints sit in the same spec and version. The
 * result is keyed by component public id, so components with no references still appear with zero.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Batch counts how many endpoint responses in the targeted spec/version reference
/// each response component.
/// </summary>
public class GetResponseComponentUsageCountsQueryHandler : IQueryHandler<GetResponseComponentUsageCountsQuery, ComponentUsageCountsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetResponseComponentUsageCountsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ComponentUsageCountsDto> Handle(GetResponseComponentUsageCountsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The version lookup runs as a subquery inside the spec query, so one round trip returns
        // both ids. VersionId is null either when no version was requested or when the requested
        // version belongs to another spec.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue
                ? _dbContext.SpecVersions
                    .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                    .Select(v => (long?)v.Id).FirstOrDefault()
                : (long?)null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Separates the two null cases, so a requested version that did not resolve fails instead
        // of widening the count to the whole spec.
        if (request.VersionPublicId.HasValue && !spec.VersionId.HasValue)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // Narrow the component set to the spec + version.
        var components = _dbContext.ResponseComponents.AsNoTracking()
            .Where(rc => rc.ApiSpecificationId == spec.Id && !rc.IsDeleted);
        // When no version is requested, components from every version of the spec are included.
        if (spec.VersionId.HasValue)
        {
            components = components.Where(rc => rc.SpecVersionId == spec.VersionId.Value);
        }

        var versionId = spec.VersionId;

        // Narrow endpoint candidates to the same spec + version so we don't scan
        // endpoint responses for endpoints we won't ever count for.
        var endpoints = _dbContext.Endpoints.AsNoTracking()
            .Where(e =>
                e.ApiSpecificationId == spec.Id
                && !e.IsDeleted
                && (!versionId.HasValue || e.SpecVersionId == versionId.Value))
            .Select(e => e.Id);

        // COUNT(*) GROUP BY component, restricted to the candidate endpoints.
        var counts = await _dbContext.EndpointResponses.AsNoTracking()
            .Where(r =>
                !r.IsDeleted
                && r.ResponseComponentId.HasValue
                && endpoints.Contains(r.EndpointId))
            .GroupBy(r => r.ResponseComponentId!.Value)
            .Select(g => new { ComponentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ComponentId, x => x.Count, cancellationToken);

        var items = await components
            .Select(c => new { c.Id, c.PublicId })
            .ToListAsync(cancellationToken);

        // Components missing from counts get 0, and counts for ids outside the narrowed component
        // set are dropped. For example, components A and B with counts {A.Id: 3} yield
        // {A.PublicId: 3, B.PublicId: 0}.
        return new ComponentUsageCountsDto(
            items.ToDictionary(c => c.PublicId, c => counts.GetValueOrDefault(c.Id, 0)));
    }
}
