/*
 * Reports, for each live request-body component in an API specification (optionally narrowed to
 * one version), how many live endpoint request bodies in the same scope reference it. The handler
 * first resolves the project and specification, then builds deferred queries for components and
 * endpoints. The endpoint query is composed into the grouped count query rather than loaded
 * separately. Counts are keyed by internal component id and remapped to public ids at the end.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Computes, for every RequestBodyComponent declared in the spec/version scope,
/// the number of endpoint request bodies bound to it. Components with no bindings
/// report 0.
/// </summary>
public class GetRequestBodyComponentUsageCountsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetRequestBodyComponentUsageCountsQuery, ComponentUsageCountsDto>
{
    public async Task<ComponentUsageCountsDto> Handle(
        GetRequestBodyComponentUsageCountsQuery request,
        CancellationToken cancellationToken)
    {
        // The project id limits the specification lookup, so a spec belonging to another project
        // is reported as not found.
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // A single round trip fetches the spec id and, when a version was requested, the matching
        // version id through a subquery restricted to that spec; a version of a different spec
        // yields null.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new
            {
                s.Id,
                VersionId = request.VersionPublicId.HasValue
                    ? dbContext.SpecVersions
                        .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                        .Select(v => (long?)v.Id)
                        .FirstOrDefault()
                    : null
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        // A null VersionId is ambiguous, so this check separates "version requested but missing"
        // from "no version requested".
        if (request.VersionPublicId.HasValue && spec.VersionId == null) throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // All components in this spec/version
        IQueryable<RequestBodyComponent> components = dbContext.RequestBodyComponents
            .AsNoTracking()
            .Where(rbc => rbc.ApiSpecificationId == spec.Id && !rbc.IsDeleted);
        // Without a version, components from every version of the spec are included.
        if (spec.VersionId != null)
            components = components.Where(rbc => rbc.SpecVersionId == spec.VersionId.Value);

        var versionId = spec.VersionId;

        // Endpoints visible in this scope
        var endpointIds = dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted
                        && (!versionId.HasValue || e.SpecVersionId == versionId.Value))
            .Select(e => e.Id);

        // Usage counts grouped by component id
        var counts = await dbContext.EndpointRequestBodies
            .AsNoTracking()
            .Where(rb => !rb.IsDeleted && rb.RequestBodyComponentId.HasValue
                         && endpointIds.Contains(rb.EndpointId))
            .GroupBy(rb => rb.RequestBodyComponentId!.Value)
            .Select(g => new { ComponentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ComponentId, x => x.Count, cancellationToken);

        // Components are read separately, so components with no usages still appear in the result.
        var rows = await components
            .Select(c => new { c.Id, c.PublicId })
            .ToListAsync(cancellationToken);

        // For example, counts {7: 3} and a component with Id 7 and PublicId P gives P → 3;
        // duplicate public ids would make ToDictionary throw.
        var usageCounts = rows.ToDictionary(
            c => c.PublicId,
            c => counts.GetValueOrDefault(c.Id, 0));

        return new ComponentUsageCountsDto(usageCounts);
    }
}
