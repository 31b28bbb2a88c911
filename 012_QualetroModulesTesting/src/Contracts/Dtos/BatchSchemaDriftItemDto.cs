namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>Summary result for a single test case within a batch schema-drift check.</summary>
public record BatchSchemaDriftItemDto(
    Guid TestCasePublicId,
    string TestCaseName,
    Guid TestSuitePublicId,
    string TestSuiteName,
    bool HasDrift,
    int ChangeCount);
