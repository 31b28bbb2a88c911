namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a folder for organizing test suites.
/// </summary>
public record TestSuiteFolderDto(
    Guid Id,
    string Name,
    string Icon,
    Guid? ParentFolderId,
    int SortOrder,
    int SuiteCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt);

/// <summary>
/// Represents a list of test suite folders.
/// </summary>
public record TestSuiteFolderListDto(
    IReadOnlyList<TestSuiteFolderDto> Items,
    int TotalCount);
