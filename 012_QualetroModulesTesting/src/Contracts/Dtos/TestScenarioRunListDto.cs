using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a list of scenario runs with total count.
/// </summary>
public record TestScenarioRunListDto(
    IReadOnlyList<TestScenarioRunDto> Items,
    int TotalCount);
