/*
 * Wraps a read-only list of public version entries as one result object.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record PublicVersionListDto(
    IReadOnlyList<PublicVersionDto> Versions);
