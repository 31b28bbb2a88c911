/*
 * Holds a list of tags, with TotalCount passed in as its own value rather than taken from Items.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointTagListDto(
    IReadOnlyList<EndpointTagDto> Items,
    int TotalCount);
