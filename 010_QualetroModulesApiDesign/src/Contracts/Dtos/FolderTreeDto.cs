/*
 * Recursive record in which each node holds its child nodes, so a single instance can carry a
 * whole folder tree.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record FolderTreeDto(
    Guid Id,
    string Name,
    string Icon,
    int SortOrder,
    int EndpointCount,
    IReadOnlyList<FolderTreeDto> Children);
