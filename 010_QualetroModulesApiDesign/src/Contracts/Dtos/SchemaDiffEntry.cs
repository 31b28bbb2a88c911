/*
 * Describes one schema change: its change type, nullable source and target schemas, and optional
 * field, property and enum-value change lists defaulting to null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SchemaDiffEntry(DiffChangeType ChangeType, SchemaDto? Source, SchemaDto? Target, List<string>? ChangedFields = null, List<SchemaPropertyDiffEntry>? PropertyChanges = null, List<EnumValueDiffEntry>? EnumChanges = null);
