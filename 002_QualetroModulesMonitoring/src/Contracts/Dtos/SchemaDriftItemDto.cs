/*
 * Describes one schema difference at a path, where expected or actual may be null.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record SchemaDriftItemDto(string Path, string Severity, string ChangeType, string? ExpectedValue, string? ActualValue);
