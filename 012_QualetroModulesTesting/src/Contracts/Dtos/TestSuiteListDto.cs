namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>Response DTO for test suite list endpoint with pagination metadata.</summary>
public record TestSuiteListDto(
    IReadOnlyList<TestSuiteDto> Items,
    int TotalCount);
