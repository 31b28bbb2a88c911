using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateGovernanceConfig;

/// <summary>
/// Partially updates an organization's governance settings.
/// Only non-null properties are applied.
/// Requires "org:manage-governance" permission.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateGovernanceConfigCommand(
    long OrganizationId,
    int? MinQualityScore,
    bool? AlertOnBreakingChanges,
    int? StaleDraftDays,
    int? MinDocCoverage,
    int? StyleGuideWeight,
    int? DocumentationWeight,
    int? SecurityWeight,
    int? ConsistencyWeight,
    bool? PublishRequiresImpactAcknowledgement = null,
    int? ArchitectureHealthWeight = null) : ICommand;
