using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetOrgDependencyGraph;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// The organization's graph: a node per spec and external service, an edge per Active dependency.
/// A team or a root (project or spec) focuses it on those specs, their edges and their neighbours;
/// beyond the node limit it is cut and says so.
/// </summary>
public class GetOrgDependencyGraphQueryHandler(ServiceCatalogDbContext dbContext, IApiDesignModule apiDesign, IIdentityModule identity, IBillingModule billing)
    : IQueryHandler<GetOrgDependencyGraphQuery, DependencyGraphDto>
{
    public async Task<DependencyGraphDto> Handle(GetOrgDependencyGraphQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var org = request.OrganizationId;
        var specs = await apiDesign.GetSpecProjectMappingAsync(org, cancellationToken);
        var teams = await identity.GetTeamsForOrgAsync(org, cancellationToken);
        var memberships = await identity.GetProjectTeamMembershipsAsync(org, cancellationToken);
        var endpointCounts = await apiDesign.GetEndpointCountsBySpecAsync(specs.Keys, cancellationToken);
        var teamPublicIds = teams.ToDictionary(t => t.Id, t => t.PublicId);
        var warnings = new List<string>();

        // One node per spec, keyed by its public id; memberships naming a team id not among the
        // organization's teams are dropped.
        var nodes = specs.Values.ToDictionary(s => s.SpecPublicId, s => new GraphNodeDto(
            s.SpecPublicId, GraphNodeType.Spec, s.SpecName, s.ProjectSlug, null, null, null,
            (memberships.GetValueOrDefault(s.ProjectId) ?? []).Where(teamPublicIds.ContainsKey).Select(id => teamPublicIds[id]).ToList(),
            endpointCounts.GetValueOrDefault(s.SpecId), s.LastModifiedAt, s.ProjectPublicId, s.ProjectName));
        // With external services hidden they get no node, so their edges fall away at the node
        // check below.
        if (!request.HideExternal)
        {
            foreach (var e in await dbContext.ExternalServices.AsNoTracking().Where(e => e.OrganizationId == org).ToListAsync(cancellationToken))
                nodes[e.PublicId] = new GraphNodeDto(e.PublicId, GraphNodeType.ExternalService, e.Name, e.CatalogKey,
                    e.Description, e.LogoUrl, e.BaseUrl, [], 0, e.ModifiedAt ?? e.CreatedAt);
        }

        var dependencies = await dbContext.SpecDependencies.AsNoTracking().Include(d => d.Endpoints).Include(d => d.ExternalService)
            .Where(d => d.OrganizationId == org && d.Status == DependencyStatus.Active)
            .OrderBy(d => d.Id)
            .ToListAsync(cancellationToken);
        // A null or empty criticality filter keeps every criticality.
        var edges = dependencies
            .Where(d => request.Criticality is not { Count: > 0 } || request.Criticality.Contains(d.Criticality))
            .Select(d => (Dependency: d,
                Source: specs.GetValueOrDefault(d.SourceSpecId)?.SpecPublicId,
                Target: d.TargetSpecId is { } t ? specs.GetValueOrDefault(t)?.SpecPublicId : d.ExternalService?.PublicId))
            .Where(e => e.Source is { } s && e.Target is { } t && nodes.ContainsKey(s) && nodes.ContainsKey(t))
            .Select(e => new GraphEdgeDto(e.Dependency.PublicId, e.Source!.Value, e.Target!.Value,
                e.Dependency.Criticality, e.Dependency.DependencyType, e.Dependency.Source, e.Dependency.Purpose,
                e.Dependency.Endpoints.Select(p => new SpecDependencyEndpointDto(p.EndpointPublicId, p.Method, p.Path)).ToList()))
            .ToList();

        // Focus: the specs of the team and/or the root; the graph keeps them, their edges and their neighbours.
        IEnumerable<Guid>? focus = null;
        // External service nodes carry no teams, so they enter a team focus only as neighbours.
        if (request.TeamPublicId is { } teamPublicId)
        {
            if (teams.All(t => t.PublicId != teamPublicId))
                warnings.Add("Unknown team: the graph is empty.");
            focus = nodes.Values.Where(n => n.TeamPublicIds.Contains(teamPublicId)).Select(n => n.Id);
        }
        // Each root narrows the focus so far, or all nodes if none yet; a team plus a root project
        // keeps only that team's specs in that project.
        if (request.RootProjectPublicId is { } rootProject)
            focus = (focus ?? nodes.Keys).Intersect(specs.Values.Where(s => s.ProjectPublicId == rootProject).Select(s => s.SpecPublicId));
        if (request.RootSpecPublicId is { } rootSpec)
            focus = (focus ?? nodes.Keys).Intersect([rootSpec]);
        if (focus is not null)
        {
            var focused = focus.ToHashSet();
            // Only edges touching a focused node stay, so the neighbourhood is one hop: an edge
            // between two unfocused neighbours is dropped.
            edges = edges.Where(e => focused.Contains(e.SourcePublicId) || focused.Contains(e.TargetPublicId)).ToList();
            focused.UnionWith(edges.SelectMany(e => new[] { e.SourcePublicId, e.TargetPublicId }));
            nodes = nodes.Where(n => focused.Contains(n.Key)).ToDictionary();
        }

        // Counted after focusing, so the limit applies to the focused graph.
        var truncated = nodes.Count > GetOrgDependencyGraphQuery.NodeLimit;
        // Nodes are kept by type, then name; e.g. 250 nodes against a limit of 200 keep the first
        // 200 and warn "Showing 200 of 250 nodes."
        var kept = nodes.Values.OrderBy(n => n.Type).ThenBy(n => n.Name).Take(GetOrgDependencyGraphQuery.NodeLimit).ToList();
        if (truncated)
        {
            warnings.Add($"Showing {GetOrgDependencyGraphQuery.NodeLimit} of {nodes.Count} nodes.");
            var keptIds = kept.Select(n => n.Id).ToHashSet();
            // After a cut an edge stays only if both of its ends were kept.
            edges = edges.Where(e => keptIds.Contains(e.SourcePublicId) && keptIds.Contains(e.TargetPublicId)).ToList();
        }
        // Team options list every team of the organization, whatever the focus.
        return new DependencyGraphDto(kept, edges, new GraphGenerationMetaDto(
            kept.Count, edges.Count, truncated, GetOrgDependencyGraphQuery.NodeLimit,
            teams.Select(t => new GraphTeamOptionDto(t.PublicId, t.Name)).ToList(), warnings));
    }
}
