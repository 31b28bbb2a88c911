namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// Truncation/limit info and team filter options. The frontend uses these to
/// decide whether to show the chip selector and how to message partial renders.
/// </summary>
public record GraphGenerationMetaDto(
    int NodeCount,
    int EdgeCount,
    bool Truncated,
    int NodeLimit,
    IReadOnlyList<GraphTeamOptionDto> AvailableTeams,
    IReadOnlyList<string> Warnings);

/// <summary>
/// A team option for the filter chips.
/// </summary>
public record GraphTeamOptionDto(Guid Id, string Name);
