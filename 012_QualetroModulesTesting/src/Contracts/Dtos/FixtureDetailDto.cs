/*
 * Immutable record for one fixture's full detail: raw and JSON content, version, entry count,
 * optional linked-schema fields and validation warnings.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

using Qualetro.Modules.Testing.Domain.Enums;

/// <summary>
/// RowVersion defaults to null, so callers may omit it.
/// </summary>
public record FixtureDetailDto(
    Guid Id,
    string Name,
    string? Description,
    FixtureFormat Format,
    string ContentRaw,
    string ContentJson,
    int VersionNumber,
    int EntryCount,
    string? Tags,
    Guid? LinkedSchemaPublicId,
    string? LinkedSchemaName,
    string? LinkedSchemaJson,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    IReadOnlyList<FixtureValidationError> ValidationWarnings,
    string? RowVersion = null);

public record FixtureValidationError(string Path, string Message);
