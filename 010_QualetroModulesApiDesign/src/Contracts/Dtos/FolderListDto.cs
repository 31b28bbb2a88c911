/*
 * Immutable record pairing a read-only list of folders with a separate total count.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record FolderListDto(
    IReadOnlyList<FolderDto> Items,
    int TotalCount);
