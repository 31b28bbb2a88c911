/*
 * Immutable records that carry test runs for listing, bulk deletion by id, and export as text
 * content with its format, content type and file name.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Nothing ties TotalCount to Items.Count, so the two may differ.
/// </summary>
public record TestRunListDto(IReadOnlyList<TestRunDto> Items, int TotalCount);

public record BulkDeleteTestRunsRequest(IReadOnlyList<Guid> RunIds);

public record TestRunExportResultDto(
    string Content,
    string Format,
    string ContentType,
    string FileName);

/// <summary>
/// DurationMs and CompletedAt are nullable, so a run without them still exports.
/// </summary>
public record TestRunExportDataDto(
    Guid Id,
    string TestSuiteName,
    string? TestSuiteDescription,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string Status,
    int TotalCases,
    int PassedCases,
    int FailedCases,
    IReadOnlyList<TestResultExportDto> Results,
    DateTime ExportedAt);
