namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// <para>
/// Finding detail combining the standard <see cref="SecurityFindingDto"/> with the full evidence JSON.
/// </para>
/// <para>
/// Evidence is returned as a raw JSON string so the API can forward it verbatim.
/// </para>
/// </summary>
/// <param name="Finding">Standard finding DTO (all finding fields except evidence JSON).</param>
/// <param name="EvidenceJson">Full evidence JSON; its shape varies by scanner.</param>
public record SecurityFindingDetailDto(
	SecurityFindingDto Finding,
	string EvidenceJson);
