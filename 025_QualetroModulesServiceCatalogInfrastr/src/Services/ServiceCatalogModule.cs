using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Services;

/// <summary>
/// The service catalog's face to the other modules, and the lookups and mappings its handlers
/// share. Specs, endpoints and projects come from ApiDesign's and Projects' contracts.
/// </summary>
public class ServiceCatalogModule(
    ServiceCatalogDbContext dbContext,
    IApiDesignModule apiDesign,
    IProjectsModule projects,
    ITestingModule testing) : IServiceCatalogModule
{
    /// <summary>Only Active dependencies count as declared; suggestions, rejected and archived ones don't.</summary>
    public async Task<IReadOnlyList<SpecDependencyDto>> GetSpecDependenciesAsync(long specId, CancellationToken cancellationToken = default) =>
        await ToDtosAsync(await Dependencies()
            .Where(d => d.SourceSpecId == specId && d.Status == DependencyStatus.Active)
            .ToListAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// These are Active dependencies whose target is this spec. Those whose source spec is gone are
    /// dropped by ToDtosAsync.
    /// </summary>
    public async Task<IReadOnlyList<SpecDependencyDto>> GetSpecDependentsAsync(long specId, CancellationToken cancellationToken = default) =>
        await ToDtosAsync(await Dependencies()
            .Where(d => d.TargetSpecId == specId && d.Status == DependencyStatus.Active)
            .ToListAsync(cancellationToken), cancellationToken);

    public async Task<IReadOnlyList<ExternalServiceDto>> GetExternalServicesAsync(long organizationId, CancellationToken cancellationToken = default) =>
        (await dbContext.ExternalServices.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken))
        .Select(ToDto).ToList();

    public async Task<ImpactAnalysisResult> AnalyzeEndpointImpactAsync(
        long organizationId, long endpointId, EndpointChangeDescriptor change, CancellationToken cancellationToken = default)
    {
        var specIds = await apiDesign.GetSpecIdsByEndpointIdsAsync([endpointId], cancellationToken);
        if (!specIds.TryGetValue(endpointId, out var specId))
            throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
        // The descriptor's endpoint id is replaced by the endpoint that was asked about.
        return await AnalyzeSpecImpactAsync(organizationId, specId, [change with { EndpointId = endpointId }], cancellationToken);
    }

    /// <summary>
    /// Every Active dependent of the spec that uses a changed endpoint (a dependency naming no
    /// endpoints uses them all, and a change naming no endpoint touches every dependent) is
    /// affected, as critical as its dependency; its test cases linked to the changed endpoints are
    /// listed. The overall severity is that of the most critical dependent.
    /// </summary>
    public async Task<ImpactAnalysisResult> AnalyzeSpecImpactAsync(
        long organizationId, long specId, IReadOnlyList<EndpointChangeDescriptor> changes, CancellationToken cancellationToken = default)
    {
        var dependents = await Dependencies()
            .Where(d => d.OrganizationId == organizationId && d.TargetSpecId == specId && d.Status == DependencyStatus.Active)
            .ToListAsync(cancellationToken);
        // When there are no dependents or no changes, the result is empty and nothing else is
        // fetched.
        if (dependents.Count == 0 || changes.Count == 0)
            return new ImpactAnalysisResult([], 0, 0, 0, 0, ImpactSeverity.None);

        var specs = await apiDesign.GetSpecProjectMappingAsync(organizationId, cancellationToken);
        // If any change names no positive endpoint id, every endpoint of the spec counts as
        // changed when linked tests are listed.
        var changedEndpointIds = changes.Where(c => c.EndpointId > 0).Select(c => c.EndpointId).ToHashSet();
        if (changedEndpointIds.Count < changes.Count && specs.TryGetValue(specId, out var target))
            changedEndpointIds.UnionWith(await apiDesign.GetEndpointIdsBySpecPublicIdAsync(target.SpecPublicId, cancellationToken));

        var affected = new List<AffectedDependent>();
        foreach (var dependency in dependents)
        {
            // Dependents whose source spec is missing from the mapping are skipped.
            if (!specs.TryGetValue(dependency.SourceSpecId, out var source))
                continue;
            var relevant = changes.Where(c => Touches(dependency, c)).ToList();
            if (relevant.Count == 0)
                continue;
            // Test cases are fetched once per affected dependent, so two dependents in one project
            // fetch the same list twice.
            var testCases = await testing.GetTestCasesForDiscoveryAsync(source.ProjectId, cancellationToken);
            affected.Add(new AffectedDependent(
                source.ProjectId, source.ProjectPublicId, source.ProjectName,
                source.SpecId, source.SpecPublicId, source.SpecName,
                dependency.Criticality,
                relevant.Select(c => new ImpactReason(c.ChangeType.ToString(), Describe(c.ChangeType, c.PropertyPath, c.OldValue, c.NewValue))).ToList(),
                testCases.Where(t => t.LinkedEndpointId is { } id && changedEndpointIds.Contains(id)).Select(t => t.TestCaseId).ToList(),
                []));
        }
        return Summarize(affected);
    }

    /// <summary>Counts the dependents by criticality; the most critical one sets the overall severity.</summary>
    public static ImpactAnalysisResult Summarize(IReadOnlyList<AffectedDependent> affected)
    {
        int Count(DependencyCriticality c) => affected.Count(a => a.Criticality == c);
        // affected.Min relies on DependencyCriticality ordering Critical below High below Medium
        // below Low. Reordering that enum changes the result.
        var overall = affected.Count == 0
            ? ImpactSeverity.None
            : affected.Min(a => a.Criticality) switch
            {
                DependencyCriticality.Critical => ImpactSeverity.Critical,
                DependencyCriticality.High => ImpactSeverity.High,
                DependencyCriticality.Medium => ImpactSeverity.Medium,
                _ => ImpactSeverity.Low,
            };
        return new ImpactAnalysisResult(affected,
            Count(DependencyCriticality.Critical), Count(DependencyCriticality.High),
            Count(DependencyCriticality.Medium), Count(DependencyCriticality.Low), overall);
    }

    /// <summary>
    /// Without an old value only the new value is shown. With old "int" and new "string" the text
    /// ends "int → string".
    /// </summary>
    public static string Describe(EndpointChangeType type, string path, string? oldValue, string? newValue) =>
        oldValue is null ? $"{type} at {path}: {newValue}" : $"{type} at {path}: {oldValue} → {newValue}";

    /// <summary>
    /// A change with an empty endpoint id touches every dependent. So does a dependency that names
    /// no endpoints. An endpoint row without a public id, as base-path discovery creates, matches
    /// any change.
    /// </summary>
    private static bool Touches(SpecDependency dependency, EndpointChangeDescriptor change) =>
        change.EndpointPublicId == Guid.Empty
        || dependency.Endpoints.Count == 0
        || dependency.Endpoints.Any(e => e.EndpointPublicId is null || e.EndpointPublicId == change.EndpointPublicId);

    // ── Shared lookups and mappings ──────────────────────────────────────────

    public IQueryable<SpecDependency> Dependencies() =>
        dbContext.SpecDependencies.AsNoTracking().Include(d => d.Endpoints).Include(d => d.ExternalService);

    /// <summary>The organization's live spec named by its public id, with its project, or not found.</summary>
    public async Task<SpecProjectMappingDto> GetSpecAsync(long organizationId, Guid specPublicId, CancellationToken cancellationToken) =>
        (await apiDesign.GetSpecProjectMappingAsync(organizationId, cancellationToken)).Values
            .FirstOrDefault(s => s.SpecPublicId == specPublicId)
        ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

    public async Task<long> GetProjectIdAsync(long organizationId, Guid projectPublicId, CancellationToken cancellationToken) =>
        await projects.GetProjectIdByPublicIdAsync(organizationId, projectPublicId, cancellationToken)
        ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

    /// <summary>The tracked dependency of the spec (a spec of the organization), or not found.</summary>
    public async Task<SpecDependency> FindDependencyAsync(long organizationId, Guid specPublicId, Guid dependencyPublicId, CancellationToken cancellationToken)
    {
        var spec = await GetSpecAsync(organizationId, specPublicId, cancellationToken);
        // The dependency is tracked with its endpoints so callers can change and save it. A
        // dependency belonging to another spec or organization is reported as not found.
        return await dbContext.SpecDependencies.Include(d => d.Endpoints)
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId && d.SourceSpecId == spec.SpecId && d.PublicId == dependencyPublicId, cancellationToken)
            ?? throw new NotFoundException("Dependency not found.", "DEPENDENCY_NOT_FOUND");
    }

    /// <summary>Moves a dependency from one of the allowed statuses to another, saves it and returns it.</summary>
    public async Task<SpecDependencyDto> ChangeStatusAsync(
        long organizationId, Guid specPublicId, Guid dependencyPublicId, long userId,
        DependencyStatus to, DependencyStatus[] from, CancellationToken cancellationToken)
    {
        var dependency = await FindDependencyAsync(organizationId, specPublicId, dependencyPublicId, cancellationToken);
        // A status outside from raises a conflict, and nothing is changed or saved.
        if (!from.Contains(dependency.Status))
            throw new ConflictException($"A {dependency.Status} dependency cannot become {to}.", "INVALID_DEPENDENCY_STATUS");
        dependency.Status = to;
        dependency.SetModified(userId);
        await dbContext.SaveChangesAsync(cancellationToken);
        // The dependency is reloaded so the result carries spec names and the external service.
        return await ToDtoAsync(dependency.Id, cancellationToken);
    }

    public async Task<IReadOnlyList<SpecDependencyDto>> ToDtosAsync(IReadOnlyList<SpecDependency> dependencies, CancellationToken cancellationToken)
    {
        // All spec ids of the batch are fetched in one call.
        var specIds = dependencies.Select(d => d.SourceSpecId)
            .Concat(dependencies.Where(d => d.TargetSpecId.HasValue).Select(d => d.TargetSpecId!.Value))
            .Distinct().ToList();
        var specs = await apiDesign.GetSpecInfoByIdsAsync(specIds, cancellationToken);
        // A deleted spec depends on nothing any more: its dependencies are left out.
        return dependencies.Where(d => specs.ContainsKey(d.SourceSpecId)).Select(d =>
        {
            var source = specs[d.SourceSpecId];
            // A missing target spec leaves its id and name null but keeps the dependency. A
            // missing source drops it.
            var target = d.TargetSpecId is { } t ? specs.GetValueOrDefault(t) : null;
            return new SpecDependencyDto(
                d.PublicId, source.PublicId, source.Name,
                d.TargetType, target?.PublicId, target?.Name,
                d.ExternalService?.PublicId, d.ExternalService?.Name,
                d.Purpose, d.Criticality, d.DependencyType, d.Source, d.Status, d.DiscoveredFrom,
                d.DiscoveryMetadataJson,
                d.Endpoints.Select(e => new SpecDependencyEndpointDto(e.EndpointPublicId, e.Method, e.Path)).ToList(),
                d.CreatedAt, d.ModifiedAt);
        }).ToList();
    }

    public async Task<SpecDependencyDto> ToDtoAsync(long dependencyId, CancellationToken cancellationToken) =>
        (await ToDtosAsync([await Dependencies().SingleAsync(d => d.Id == dependencyId, cancellationToken)], cancellationToken))[0];

    public static ExternalServiceDto ToDto(ExternalService s) =>
        new(s.PublicId, s.Name, s.BaseUrl, s.LogoUrl, s.Description, s.DocsUrl, s.CreatedAt, s.ModifiedAt);
}
