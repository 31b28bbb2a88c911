/*
 * Wraps a read-only list of resolved variables as one result.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record ResolvedVariableSetDto(IReadOnlyList<ResolvedVariableDto> Variables);
