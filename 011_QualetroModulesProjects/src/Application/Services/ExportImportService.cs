/*
 * Records for variables: parsed ones always carry a value, while exported ones may have none.
 */
namespace Qualetro.Modules.Projects.Application.Services;

public record ParsedVariable(string Key, string Value, bool IsSecret, string? Description);
public record ExportVariable(string Key, string? Value, bool IsSecret, string? Description);
