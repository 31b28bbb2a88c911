namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>DTO returned by the test suite list endpoint.</summary>
/// <param name="TestSuiteFolderId">Folder assignment; null if suite is at root.</param>
public record TestSuiteDto(
    Guid Id,
    string Name,
    string? Description,
    string[] Tags,
    int TestCaseCount,
    string AuthMode,
    string? AuthType,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? FixtureScopeJson = null,
    Guid? TestSuiteFolderId = null);
