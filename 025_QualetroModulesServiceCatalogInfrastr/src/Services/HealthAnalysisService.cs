using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Services;

/// <summary>
/// Analyses the organization's graph of Active spec→spec dependencies: dead services (no endpoints
/// and no dependents), circular dependencies (each cycle once) and hotspots (many dependents).
/// Each critical finding costs 20 points of the 100, each warning 10, each info 5.
/// </summary>
public class HealthAnalysisService(ServiceCatalogDbContext dbContext, IApiDesignModule apiDesign)
{
    /// <summary>
    /// A spec with this many distinct dependent specs or more is a hotspot.
    /// </summary>
    public const int HotspotThreshold = 5;

    public async Task<HealthAnalysis> RunAsync(long organizationId, long? userId, CancellationToken ct)
    {
        var specs = await apiDesign.GetSpecProjectMappingAsync(organizationId, ct);
        // Only Active edges to internal specs are read. Dependencies on external services have no
        // target spec.
        var edges = await dbContext.SpecDependencies.AsNoTracking()
            .Where(d => d.OrganizationId == organizationId && d.Status == DependencyStatus.Active && d.TargetSpecId != null)
            .Select(d => new { d.SourceSpecId, TargetSpecId = d.TargetSpecId!.Value })
            .ToListAsync(ct);
        // Edges touching a spec missing from the mapping are dropped, so the specs[...] lookups
        // below cannot miss.
        edges = edges.Where(e => specs.ContainsKey(e.SourceSpecId) && specs.ContainsKey(e.TargetSpecId)).ToList();
        var endpointCounts = await apiDesign.GetEndpointCountsBySpecAsync(specs.Keys, ct);
        // Distinct sources are counted per target, so two dependencies from A to B count as one
        // dependent.
        var dependentCounts = edges.GroupBy(e => e.TargetSpecId).ToDictionary(g => g.Key, g => g.Select(e => e.SourceSpecId).Distinct().Count());
        var now = DateTimeOffset.UtcNow;
        var analysis = new HealthAnalysis { OrganizationId = organizationId, RunByUserId = userId, RunAt = now };

        void Add(ArchitectureFindingType type, ArchitectureFindingSeverity severity, long specId, string title, string description, object details)
        {
            var spec = specs[specId];
            analysis.Findings.Add(new ArchitectureFinding
            {
                OrganizationId = organizationId, FindingType = type, Severity = severity, Title = title,
                Description = description, DetailsJson = JsonSerializer.Serialize(details),
                SpecId = specId, SpecPublicId = spec.SpecPublicId, ProjectId = spec.ProjectId, DetectedAt = now,
            });
        }

        // A spec is dead when it has no endpoints (a missing count is zero) and no Active
        // dependent. Depending on other specs does not keep it alive.
        foreach (var spec in specs.Values.Where(s => endpointCounts.GetValueOrDefault(s.SpecId) == 0 && !dependentCounts.ContainsKey(s.SpecId)))
            Add(ArchitectureFindingType.DeadService, ArchitectureFindingSeverity.Warning, spec.SpecId,
                $"Dead service: {spec.SpecName}", "The spec has no endpoints and no service depends on it.", new { spec.SpecPublicId });
        // The finding is anchored on the component's first spec. The title closes the loop, as in
        // "A → B → A".
        foreach (var cycle in FindCycles(edges.Select(e => (e.SourceSpecId, e.TargetSpecId))))
            Add(ArchitectureFindingType.CircularDependency, ArchitectureFindingSeverity.Critical, cycle[0],
                $"Circular dependency: {string.Join(" → ", cycle.Append(cycle[0]).Select(id => specs[id].SpecName))}",
                "These services depend on each other in a cycle.", new { SpecPublicIds = cycle.Select(id => specs[id].SpecPublicId) });
        foreach (var (specId, count) in dependentCounts.Where(d => d.Value >= HotspotThreshold))
            Add(ArchitectureFindingType.Hotspot, ArchitectureFindingSeverity.Warning, specId,
                $"Hotspot: {specs[specId].SpecName}", $"{count} services depend on this one.", new { DependentCount = count });

        analysis.DeadServiceCount = analysis.Findings.Count(f => f.FindingType == ArchitectureFindingType.DeadService);
        analysis.CircularDepCount = analysis.Findings.Count(f => f.FindingType == ArchitectureFindingType.CircularDependency);
        analysis.HotspotCount = analysis.Findings.Count(f => f.FindingType == ArchitectureFindingType.Hotspot);
        // For example, one cycle and two hotspots give 100 - 20 - 10 - 10 = 60.
        analysis.ArchitectureHealthScore = Score(analysis.Findings);

        // The findings of earlier analyses are resolved: this analysis holds what is still open.
        var open = await dbContext.ArchitectureFindings
            .Where(f => f.OrganizationId == organizationId && f.ResolvedAt == null)
            .ToListAsync(ct);
        open.ForEach(f => f.ResolvedAt = now);
        // The analysis is added only after the open findings were queried and resolved, so this
        // run's new findings are not resolved with them.
        dbContext.HealthAnalyses.Add(analysis);
        await dbContext.SaveChangesAsync(ct);
        return analysis;
    }

    /// <summary>
    /// Info and any other severity cost 5 points. The score never goes below 0.
    /// </summary>
    public static int Score(IEnumerable<ArchitectureFinding> findings) =>
        Math.Max(0, 100 - findings.Sum(f => f.Severity switch
        {
            ArchitectureFindingSeverity.Critical => 20,
            ArchitectureFindingSeverity.Warning => 10,
            _ => 5,
        }));

    /// <summary>The strongly connected components of more than one spec (or a spec on itself), by Tarjan.</summary>
    public static List<List<long>> FindCycles(IEnumerable<(long From, long To)> edges)
    {
        var list = edges.ToList();
        var next = list.GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.Select(e => e.To).ToList());
        var index = new Dictionary<long, int>();
        var low = new Dictionary<long, int>();
        var stack = new Stack<long>();
        var cycles = new List<List<long>>();

        void Visit(long v)
        {
            // index.Count is read before v is inserted, so nodes are numbered 0, 1, 2… in visit
            // order.
            index[v] = low[v] = index.Count;
            stack.Push(v);
            foreach (var w in next.GetValueOrDefault(v) ?? [])
            {
                // Only nodes still on the stack lower low[v]. Popped nodes belong to a finished
                // component.
                if (!index.ContainsKey(w)) { Visit(w); low[v] = Math.Min(low[v], low[w]); }
                else if (stack.Contains(w)) low[v] = Math.Min(low[v], index[w]);
            }
            // v roots a component only when nothing reached from it leads further back.
            if (low[v] != index[v]) return;
            var component = new List<long>();
            long u;
            do { u = stack.Pop(); component.Add(u); } while (u != v);
            // A one-spec component counts as a cycle only when it has an edge to itself.
            if (component.Count > 1 || list.Contains((v, v)))
                cycles.Add(Enumerable.Reverse(component).ToList());
        }

        // Visits start only from specs with outgoing edges, since a spec without them cannot be in
        // a cycle.
        foreach (var v in list.Select(e => e.From).Distinct().ToList())
            if (!index.ContainsKey(v)) Visit(v);
        return cycles;
    }

    public static ArchitectureFindingDto ToDto(ArchitectureFinding f) =>
        new(f.PublicId, f.FindingType.ToString(), f.Severity.ToString(), f.Title, f.Description, f.DetailsJson,
            f.SpecPublicId, f.DetectedAt, f.ResolvedAt);

    /// <summary>
    /// With no analysis yet, the score is 100 and the counts are 0.
    /// </summary>
    public static HealthAnalysisDto ToDto(HealthAnalysis? a, IReadOnlyList<ArchitectureFinding> openFindings) =>
        new(a?.ArchitectureHealthScore ?? 100, openFindings.Select(ToDto).ToList(), a?.RunAt,
            a?.DeadServiceCount ?? 0, a?.CircularDepCount ?? 0, a?.HotspotCount ?? 0);
}
