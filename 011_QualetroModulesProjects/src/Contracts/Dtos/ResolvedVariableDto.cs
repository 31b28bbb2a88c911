/*
 * One variable after resolution, with its scope and a source id that may be null.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record ResolvedVariableDto(
    string Key,
    string Value,
    bool IsSecret,
    string Scope,
    Guid? SourceId);
