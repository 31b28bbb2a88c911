/*
 * Bundles schema summaries with a TotalCount that is set independently of Items.Count.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SharedSchemaListDto(List<SharedSchemaDto> Items, int TotalCount);
