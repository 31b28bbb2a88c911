/*
 * Holds data set summaries; TotalCount is a separate value and need not equal Items.Count.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestDataSetListDto(
    IReadOnlyList<TestDataSetDto> Items,
    int TotalCount);
