/*
 * Impact result whose totals are stored as separate integers, not derived from the lists.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record HeaderPolicyImpactDto(
    List<AffectedEndpointDto> AffectedEndpoints,
    int TotalAffectedEndpoints,
    int TotalAffectedResponses,
    List<ConflictingPolicyDto> ConflictingPolicies);
