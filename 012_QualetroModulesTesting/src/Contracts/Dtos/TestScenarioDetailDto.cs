/*
 * Record describing one test scenario in full, with its tags, its step records, creation and
 * modification times, and an optional folder.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestScenarioDetailDto(
    Guid Id,
    string Name,
    string Description,
    string[] Tags,
    IReadOnlyList<ScenarioStepDto> Steps,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    Guid? ScenarioFolderId = null);
