/*
 * Describes one published API version; the alias and sunset time default to null when not given.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record PublicVersionDto(
    string VersionNumber,
    string Status,
    DateTime PublishedAt,
    bool IsLatest,
    string? Alias = null,
    DateTime? SunsetAt = null);
