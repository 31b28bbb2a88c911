/*
 * Summarises a test scenario with its tags, step count, timestamps and optional folder.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestScenarioDto(
    Guid Id,
    string Name,
    string Description,
    string[] Tags,
    int StepCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    Guid? ScenarioFolderId = null);
