/*
 * Wraps scheduled publish records with a total count held separately from the list.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ScheduledPublishListDto(
    IReadOnlyList<ScheduledPublishDto> Items,
    int TotalCount
);
