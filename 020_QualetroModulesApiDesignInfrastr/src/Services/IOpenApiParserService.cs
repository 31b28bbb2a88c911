/*
 * Records that carry an OpenAPI validation outcome: a validity flag, the detected version, and
 * error and warning lists keyed by path.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// DetectedVersion is nullable, so a result can carry no version.
/// </summary>
public record OpenApiValidationResult(
    bool IsValid,
    OpenApiVersion? DetectedVersion,
    IReadOnlyList<OpenApiError> Errors,
    IReadOnlyList<OpenApiWarning> Warnings);

public record OpenApiError(string Path, string Message);

public record OpenApiWarning(string Path, string Message);
