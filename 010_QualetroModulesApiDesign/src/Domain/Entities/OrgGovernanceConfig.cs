using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Organization-level governance configuration that controls quality thresholds,
/// scoring weights, and default governance behaviors for all API designers within
/// the organization. One row per Organization.
/// </summary>
public class OrgGovernanceConfig : AuditableEntity, ITenantEntity
{
    /// <summary>Organization scope. Mirrors TenantId value.</summary>
    public long OrganizationId { get; private set; }

    /// <summary>
    /// Minimum quality score (0–100) required before a spec can be published.
    /// Default 70. Set to 0 to disable quality gate.
    /// </summary>
    public int MinQualityScore { get; private set; } = 70;

    /// <summary>When true, breaking changes will trigger an alert notification. Default true.</summary>
    public bool AlertOnBreakingChanges { get; private set; } = true;

    /// <summary>
    /// Number of days after which a DRAFT spec is considered stale.
    /// Default 30. Minimum 1.
    /// </summary>
    public int StaleDraftDays { get; private set; } = 30;

    /// <summary>
    /// Minimum description coverage 0–100% required for quality score to pass.
    /// Default 80. Set to 0 to exclude description coverage from quality rule evaluation.
    /// </summary>
    public int MinDocCoverage { get; private set; } = 80;

    /// <summary>Weight percentages for quality score calculation. All weights must sum to 100.</summary>
    public int StyleGuideWeight { get; private set; } = 25;
    public int DocumentationWeight { get; private set; } = 20;
    public int SecurityWeight { get; private set; } = 20;
    public int ConsistencyWeight { get; private set; } = 20;
    public int ArchitectureHealthWeight { get; private set; } = 15;

    /// <summary>
    /// When true, the designer must acknowledge the consumer impact warning before publishing
    /// a new OAS file version. Default false.
    /// </summary>
    public bool PublishRequiresImpactAcknowledgement { get; private set; }

    /// <summary>
    /// Private constructor forces creation through CreateDefault so property initializers supply
    /// the defaults.
    /// </summary>
    private OrgGovernanceConfig() { }

    public static OrgGovernanceConfig CreateDefault(long organizationId) =>
        new()
        {
            OrganizationId = organizationId,
        };

    public void Update(
        int? minQualityScore = null,
        bool? alertOnBreakingChanges = null,
        int? staleDraftDays = null,
        int? minDocCoverage = null,
        int? styleGuideWeight = null,
        int? documentationWeight = null,
        int? securityWeight = null,
        int? consistencyWeight = null,
        bool? publishRequiresImpactAcknowledgement = null,
        int? architectureHealthWeight = null)
    {
        // Clamped to 0..100; 0 keeps the gate at zero, which the property comment describes as
        // disabling it.
        if (minQualityScore.HasValue)
            MinQualityScore = Math.Clamp(minQualityScore.Value, 0, 100);
        if (alertOnBreakingChanges.HasValue)
            AlertOnBreakingChanges = alertOnBreakingChanges.Value;
        // Only a lower bound applies: 0 or negative becomes 1, large values pass through.
        if (staleDraftDays.HasValue)
            StaleDraftDays = Math.Max(1, staleDraftDays.Value);
        if (minDocCoverage.HasValue)
            MinDocCoverage = Math.Clamp(minDocCoverage.Value, 0, 100);
        if (publishRequiresImpactAcknowledgement.HasValue)
            PublishRequiresImpactAcknowledgement = publishRequiresImpactAcknowledgement.Value;

        // Weights change only when all five are supplied and sum to exactly 100; otherwise they
        // are silently left as they were, with no error. Example: 25+20+20+20+15 = 100 is
        // accepted.
        if (styleGuideWeight.HasValue && documentationWeight.HasValue &&
            securityWeight.HasValue && consistencyWeight.HasValue && architectureHealthWeight.HasValue &&
            styleGuideWeight.Value + documentationWeight.Value + securityWeight.Value +
            consistencyWeight.Value + architectureHealthWeight.Value == 100)
        {
            // Because the sum is checked before clamping, a negative value can pass the sum test
            // and then be clamped, leaving stored weights that no longer total 100.
            StyleGuideWeight = Math.Clamp(styleGuideWeight.Value, 0, 100);
            DocumentationWeight = Math.Clamp(documentationWeight.Value, 0, 100);
            SecurityWeight = Math.Clamp(securityWeight.Value, 0, 100);
            ConsistencyWeight = Math.Clamp(consistencyWeight.Value, 0, 100);
            ArchitectureHealthWeight = Math.Clamp(architectureHealthWeight.Value, 0, 100);
        }
    }
}
