/*
 * Policy summaries plus a TotalCount stored separately from the Items list.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record HeaderPolicyListDto(
    List<HeaderPolicyDto> Items,
    int TotalCount);
