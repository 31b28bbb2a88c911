/*
 * Holds next major, minor and patch version strings; LatestVersion is nullable.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SuggestedVersionsDto(
    string? LatestVersion,
    string NextMajor,
    string NextMinor,
    string NextPatch,
    bool IsFirstVersion);
