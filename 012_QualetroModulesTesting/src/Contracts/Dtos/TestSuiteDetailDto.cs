namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>Detailed DTO with all test cases.</summary>
public record TestSuiteDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string[] Tags,
    string AuthMode,
    string? AuthType,
    IReadOnlyList<TestCaseDto> TestCases,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? FixtureScopeJson = null,
    Guid? PreRunSeedPublicId = null,
    Guid? PostRunSeedPublicId = null,
    Guid? ResetSnapshotPublicId = null,
    string? RowVersion = null,
    Guid? TestSuiteFolderId = null);
