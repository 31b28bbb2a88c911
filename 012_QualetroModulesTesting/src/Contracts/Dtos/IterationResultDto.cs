/*
 * Reports one test-run iteration: its per-case results, pass and abort flags, and elapsed time.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// The data row index and values default to null when the caller omits them.
/// </summary>
public record IterationResultDto(
    int                                     IterationNumber,
    IReadOnlyList<TestCaseExecutionResultDto> Results,
    bool                                    AllPassed,
    long                                    ElapsedMs,
    bool                                    WasAborted,
    int?                                    DataRowIndex   = null,
    IReadOnlyDictionary<string, string>?    DataRowValues  = null);
