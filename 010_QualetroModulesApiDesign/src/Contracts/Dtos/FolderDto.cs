/*
 * Immutable positional record holding one folder's fields, its optional parent id, counts and
 * timestamps.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// RowVersion is optional and defaults to null when the caller leaves it out.
/// </summary>
public record FolderDto(
    Guid Id,
    string Name,
    string Icon,
    Guid? ParentFolderId,
    int SortOrder,
    int EndpointCount,
    int ChildFolderCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
