/*
 * Bundles one versioning strategy with a read-only list of version alias entries.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record VersioningStrategyDetailDto(
    VersioningStrategyDto         Strategy,
    IReadOnlyList<VersionAliasDto> Aliases
);
