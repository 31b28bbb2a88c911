/*
 * Record pairing a list of scenario summaries with a separately supplied total count.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;
public record TestScenarioListDto(
    IReadOnlyList<TestScenarioDto> Items,
    int TotalCount);
