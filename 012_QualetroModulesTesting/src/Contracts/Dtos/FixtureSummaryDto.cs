/*
 * Carries a fixture's metadata and version number without its content; ModifiedAt may be null.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public sealed record FixtureSummaryDto(
    Guid Id,
    string Name,
    string Format,
    string Description,
    string Tags,
    int VersionNumber,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
