using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Point-in-time governance score snapshot for a specification version,
/// stored for historical trend tracking.
/// </summary>
public class GovernanceSnapshot : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public DateTime CalculatedAt { get; private set; }

    // Core quality scores (0-100)
    /// <summary>Overall governance score.</summary>
    public int OverallScore { get; private set; }
    /// <summary>How well the spec complies with the governance style guide.</summary>
    public int StyleGuideScore { get; private set; }
    /// <summary>How well documented the spec is.</summary>
    public int DocumentationScore { get; private set; }
    /// <summary>How secure the spec is.</summary>
    public int SecurityScore { get; private set; }
    /// <summary>How consistent the spec is with itself.</summary>
    public int ConsistencyScore { get; private set; }

    // Issue counts
    /// <summary>Number of ERROR-severity violations.</summary>
    public int ViolationErrorCount { get; private set; }
    /// <summary>Number of WARNING-severity violations.</summary>
    public int ViolationWarningCount { get; private set; }
    /// <summary>Number of INFO-level observations.</summary>
    public int ViolationInfoCount { get; private set; }

    /// <summary>Breaking API changes detected vs the previous version.</summary>
    public int BreakingChangeCount { get; private set; }

    /// <summary>JSON breakdown of the score calculation.</summary>
    public string? Details { get; private set; }

    private GovernanceSnapshot() { }

    /// <summary>
    /// The five scores are clamped to 0-100, so 130 is stored as 100 and -5 as 0; counts are stored
    /// unclamped.
    /// </summary>
    public static GovernanceSnapshot Create(
        long apiSpecificationId,
        long? specVersionId,
        int overallScore,
        int styleGuideScore,
        int documentationScore,
        int securityScore,
        int consistencyScore,
        int violationErrorCount,
        int violationWarningCount,
        int violationInfoCount,
        int breakingChangeCount = 0,
        string? details = null,
        long organizationId = 0)
    {
        return new GovernanceSnapshot
        {
            OrganizationId = organizationId,
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            CalculatedAt = DateTime.UtcNow,
            OverallScore = Math.Clamp(overallScore, 0, 100),
            StyleGuideScore = Math.Clamp(styleGuideScore, 0, 100),
            DocumentationScore = Math.Clamp(documentationScore, 0, 100),
            SecurityScore = Math.Clamp(securityScore, 0, 100),
            ConsistencyScore = Math.Clamp(consistencyScore, 0, 100),
            ViolationErrorCount = violationErrorCount,
            ViolationWarningCount = violationWarningCount,
            ViolationInfoCount = violationInfoCount,
            BreakingChangeCount = breakingChangeCount,
            Details = details
        };
    }
}
