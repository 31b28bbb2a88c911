using System;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a scenario folder.
/// </summary>
public record ScenarioFolderDto(
    Guid Id,
    string Name,
    string Icon,
    Guid? ParentFolderId,
    int SortOrder,
    int ScenarioCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
