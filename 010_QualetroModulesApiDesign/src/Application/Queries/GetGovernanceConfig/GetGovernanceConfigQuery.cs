/*
 * Defines the request for one organization's governance settings and the record that carries them:
 * score and coverage thresholds, a stale-draft day count, four scoring weights and two policy
 * switches.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetGovernanceConfig;

[RequirePermission("org:manage-governance")]
public record GetGovernanceConfigQuery(long OrganizationId) : IQuery<GovernanceConfigDto>;

/// <summary>
/// The fields are positional, so any positional construction depends on this exact order.
/// </summary>
public record GovernanceConfigDto(
    int MinQualityScore,
    bool AlertOnBreakingChanges,
    int StaleDraftDays,
    int MinDocCoverage,
    int StyleGuideWeight,
    int DocumentationWeight,
    int SecurityWeight,
    int ConsistencyWeight,
    bool PublishRequiresImpactAcknowledgement
);
