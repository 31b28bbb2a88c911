using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a list of scenario folders with total count.
/// </summary>
public record ScenarioFolderListDto(
    IReadOnlyList<ScenarioFolderDto> Items,
    int TotalCount);
