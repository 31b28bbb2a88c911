/*
 * Immutable records that describe a seed with its ordered pre-run and post-run steps, and the
 * outcome of running it, including per-step results and captured variables.
 */
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SeedDetailDto(
    Guid Id,
    string Name,
    string? Description,
    bool StopOnError,
    int TimeoutSeconds,
    IReadOnlyList<SeedStepDto> PreRunSteps,
    IReadOnlyList<SeedStepDto> PostRunSteps,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);

/// <summary>
/// Order, Type, Method and Url must be given; every other step setting is nullable, and
/// DeleteViaTemplate defaults to null when omitted.
/// </summary>
public record SeedStepDto(
    int Order,
    SeedStepType Type,
    string Method,
    string Url,
    string? HeadersJson,
    string? BodyJson,
    string? LoopFixturePath,
    string? LoopVariableName,
    string? ExpectedStatusCodes,
    string? CaptureToVariables,
    int? DelayMs,
    Guid? TestCasePublicId,
    string? DeleteViaTemplate = null);

public record SeedExecutionResultDto(
    bool Success,
    long ElapsedMilliseconds,
    IReadOnlyList<SeedStepResultDto> StepResults,
    IReadOnlyDictionary<string, string> CapturedVariables,
    string? Error);
