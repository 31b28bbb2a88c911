namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Publish history (paginated list of publish events).
/// </summary>
public record PublishHistoryDto(
    IReadOnlyList<PublishEventDto> Events,
    int TotalCount);
