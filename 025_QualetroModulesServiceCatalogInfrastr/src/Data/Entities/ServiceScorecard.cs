using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

/// <summary>
/// The scorecard of one spec (a service): each dimension 0–100, null where nothing can be measured,
/// the overall score the mean of the measured ones, and the maturity level it earns.
/// </summary>
public class ServiceScorecard : Entity
{
    public long OrganizationId { get; set; }
    public long ProjectId { get; set; }
    public long SpecId { get; set; }
    public Guid SpecPublicId { get; set; }
    public int? DocumentationCoverage { get; set; }
    public int? TestCoverage { get; set; }
    public int? OwnershipClarity { get; set; }
    public int? SecurityPosture { get; set; }
    public int? GovernanceScore { get; set; }
    public int? DependencyHealth { get; set; }
    public int? VersioningDiscipline { get; set; }
    public int OverallScore { get; set; }
    public MaturityLevel MaturityLevel { get; set; }
    public DateTimeOffset ComputedAt { get; set; }
}
