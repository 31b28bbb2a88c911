using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Security.Contracts;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Modules.Testing.Contracts;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Services;

/// <summary>
/// Computes a spec's scorecard from what the other modules know of it, and builds the detail of a
/// service. The security posture is the project's security score; governance score has no source
/// here and stays null.
/// </summary>
public class ScorecardService(
    ServiceCatalogDbContext dbContext,
    IApiDesignModule apiDesign,
    IIdentityModule identity,
    ISecurityModule security,
    ITestingModule testing)
{
    public async Task<ServiceScorecard> RecalculateAsync(long organizationId, SpecProjectMappingDto spec, CancellationToken ct)
    {
        var docs = await apiDesign.GetSpecDocumentationCoverageAsync(spec.SpecId, ct);
        var versioning = await apiDesign.GetSpecVersioningDisciplineAsync(spec.SpecId, ct);
        var endpointIds = (await apiDesign.GetEndpointIdsBySpecPublicIdAsync(spec.SpecPublicId, ct)).ToHashSet();
        // This counts distinct endpoints of this spec with at least one linked test. For example,
        // 3 tested of 12 gives 25.
        var tested = (await testing.GetTestCasesForDiscoveryAsync(spec.ProjectId, ct))
            .Where(t => t.LinkedEndpointId is { } id && endpointIds.Contains(id))
            .Select(t => t.LinkedEndpointId).Distinct().Count();
        var owner = await identity.GetProjectOwnerInfoAsync(spec.ProjectId, organizationId, ct);
        var openFindings = await dbContext.ArchitectureFindings
            .CountAsync(f => f.OrganizationId == organizationId && f.SpecId == spec.SpecId && f.ResolvedAt == null, ct);

        // There is one scorecard per spec. It is created on the first calculation and updated in
        // place afterwards.
        var card = await dbContext.ServiceScorecards.FirstOrDefaultAsync(s => s.SpecId == spec.SpecId, ct);
        if (card is null)
            dbContext.ServiceScorecards.Add(card = new ServiceScorecard { OrganizationId = organizationId, SpecId = spec.SpecId });
        card.ProjectId = spec.ProjectId;
        card.SpecPublicId = spec.SpecPublicId;
        // Descriptions and examples count half each. For example, 10 endpoints with 8 described
        // and 4 with examples give (8 + 4) / 20 = 60.
        card.DocumentationCoverage = Percent(docs.EndpointsWithDescription + docs.EndpointsWithExamples, 2 * docs.TotalEndpoints);
        card.TestCoverage = Percent(tested, endpointIds.Count);
        card.OwnershipClarity = (owner?.HasOwner == true ? 50 : 0) + (owner?.HasTeam == true ? 50 : 0);
        card.SecurityPosture = await security.GetSecurityScoreForProjectAsync(spec.ProjectId, ct);
        // Each open finding on this spec costs 25, so four or more give 0.
        card.DependencyHealth = Math.Max(0, 100 - 25 * openFindings);
        card.VersioningDiscipline = Percent(versioning.SpecsWithPublishedVersion + versioning.SpecsUsingVersioningStrategy, 2 * versioning.TotalSpecs);
        // Null scores are left out of the average rather than counted as 0. OwnershipClarity and
        // DependencyHealth are never null, so the average always has values. For example, 80, 60
        // and 40 give 60.
        int?[] measured = [card.DocumentationCoverage, card.TestCoverage, card.OwnershipClarity, card.SecurityPosture,
            card.GovernanceScore, card.DependencyHealth, card.VersioningDiscipline];
        card.OverallScore = (int)Math.Round(measured.Where(v => v.HasValue).Average(v => v!.Value));
        card.MaturityLevel = card.OverallScore switch
        {
            >= 90 => MaturityLevel.Platinum,
            >= 75 => MaturityLevel.Gold,
            >= 50 => MaturityLevel.Silver,
            _ => MaturityLevel.Bronze,
        };
        card.ComputedAt = DateTimeOffset.UtcNow;
        await dbContext.SaveChangesAsync(ct);
        return card;
    }

    /// <summary>
    /// Returns null when there is nothing to measure, so a spec without endpoints is left out of
    /// the average instead of scoring 0.
    /// </summary>
    private static int? Percent(int part, int total) => total == 0 ? null : (int)Math.Round(100.0 * part / total);

    public async Task<ServiceDetailDto> GetDetailAsync(long organizationId, SpecProjectMappingDto spec, CancellationToken ct)
    {
        var card = await dbContext.ServiceScorecards.AsNoTracking().FirstOrDefaultAsync(s => s.SpecId == spec.SpecId, ct);
        var owner = await identity.GetProjectOwnerInfoAsync(spec.ProjectId, organizationId, ct);
        // Only Active dependencies are counted.
        var (dependenciesIn, dependenciesOut) = await CountDependenciesAsync(organizationId, spec.SpecId, ct);
        var endpoints = await apiDesign.GetEndpointCountsBySpecAsync([spec.SpecId], ct);
        return new ServiceDetailDto(
            spec.SpecPublicId, spec.SpecName, spec.ProjectPublicId, spec.ProjectName, spec.ProjectSlug,
            null, owner?.OwnerName, owner?.TeamNames ?? [],
            card?.DocumentationCoverage, card?.TestCoverage, card?.OwnershipClarity, card?.SecurityPosture,
            card?.GovernanceScore, card?.DependencyHealth, card?.VersioningDiscipline, card?.OverallScore,
            card?.MaturityLevel, dependenciesIn, dependenciesOut,
            endpoints.GetValueOrDefault(spec.SpecId), card?.ComputedAt, spec.LastModifiedAt);
    }

    private async Task<(int In, int Out)> CountDependenciesAsync(long organizationId, long specId, CancellationToken ct)
    {
        var active = dbContext.SpecDependencies.Where(d => d.OrganizationId == organizationId && d.Status == DependencyStatus.Active);
        return (await active.CountAsync(d => d.TargetSpecId == specId, ct), await active.CountAsync(d => d.SourceSpecId == specId, ct));
    }
}
