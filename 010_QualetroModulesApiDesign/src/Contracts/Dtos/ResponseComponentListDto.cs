/*
 * Pairs a list of response components with a separately supplied total count.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ResponseComponentListDto(List<ResponseComponentDto> Items, int TotalCount);
