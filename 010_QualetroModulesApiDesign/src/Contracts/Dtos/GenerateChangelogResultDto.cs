/*
 * Immutable record holding changelog text, a nullable comparison version id, that version's number
 * and an initial-version flag.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record GenerateChangelogResultDto(
    string Changelog,
    Guid? ComparedWithVersionId,
    string ComparedWithVersionNumber,
    bool IsInitialVersion);
