namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// DTO for a header exclusion — marks a policy header as not applicable to this operation.
/// </summary>
public record HeaderExclusionDto(
    Guid Id,
    Guid HeaderComponentId,
    string HeaderComponentName,
    string Reason);

/// <summary>
/// DTO for a paged list of header exclusions.
/// </summary>
public record HeaderExclusionListDto(
    List<HeaderExclusionDto> Items,
    int TotalCount);
