/*
 * Summary result record without the detail record's response, assertion and script data; its last
 * three parameters are optional.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestResultDto(
    Guid Id,
    Guid TestCaseId,
    string TestCaseName,
    int Order,
    bool? Passed,
    int? StatusCode,
    string? StatusText,
    long? ElapsedMs,
    string? Error,
    int? DataRowIndex = null,
    bool IsPending = false,
    bool IsBlocked = false);
