/*
 * Describes one folder in the documentation tree; its Children list holds further nodes, so
 * folders nest recursively.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

public record DocTreeFolderDto(
    Guid Id,
    string Name,
    string Slug,
    string? Icon,
    bool IsSection,
    List<DocTreeNodeDto> Children,
    string? RowVersion = null);
