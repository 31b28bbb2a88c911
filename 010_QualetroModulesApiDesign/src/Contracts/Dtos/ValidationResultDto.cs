/*
 * Reports a validation outcome: a validity flag, a nullable detected OpenAPI version, and
 * read-only lists of errors and warnings.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ValidationResultDto(bool IsValid, OpenApiVersion? DetectedVersion, IReadOnlyList<ValidationErrorDto> Errors, IReadOnlyList<ValidationWarningDto> Warnings);
