namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// One page of incidents. TotalCount is the full match count, so it can exceed Items.Count.
/// </summary>
public record IncidentListDto(
    IReadOnlyList<IncidentDto> Items,
    int TotalCount);
