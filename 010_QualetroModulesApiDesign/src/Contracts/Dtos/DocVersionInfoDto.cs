/*
 * Immutable record describing one documentation version; its alias and sunset time may be absent.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record DocVersionInfoDto(
    string VersionNumber,
    string Status,
    string? Alias,
    DateTime? SunsetAt,
    bool IsLatest);
