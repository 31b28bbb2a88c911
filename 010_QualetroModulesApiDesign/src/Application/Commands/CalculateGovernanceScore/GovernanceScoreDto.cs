namespace Qualetro.Modules.ApiDesign.Application.Commands.CalculateGovernanceScore;

/// <summary>
/// DTO representing a governance score.
/// </summary>
public record GovernanceScoreDto(
    Guid SpecPublicId,
    int OverallScore,
    int StyleGuideScore,
    int DocumentationScore,
    int SecurityScore,
    int ConsistencyScore,
    int ViolationErrorCount,
    int ViolationWarningCount,
    int ViolationInfoCount,
    int BreakingChangeCount,
    DateTime CalculatedAt);
