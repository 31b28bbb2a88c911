namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// DTO for paginated test case list response.
/// </summary>
/// <param name="Items">Collection of test cases.</param>
/// <param name="TotalCount">The total number of test cases matching the query, ignoring pagination.</param>
public record TestCaseListDto(
    IReadOnlyList<TestCaseDto> Items,
    int TotalCount);
