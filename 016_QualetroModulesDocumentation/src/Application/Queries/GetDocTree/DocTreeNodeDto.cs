/*
 * Represents one tree entry: Type names its kind, SortOrder orders it, and the nullable Page,
 * Folder or SpecSnapshot fields carry its content.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

public record DocTreeNodeDto(
    Guid Id,
    string Type,
    int SortOrder,
    DocTreePageDto? Page,
    DocTreeFolderDto? Folder,
    DocTreeSpecSnapshotDto? SpecSnapshot);
