/*
 * Immutable records describing how an endpoint's parameters and responses differ, each entry
 * pairing a change type with nullable source and target snapshots.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ParameterDiffInfo(string Name, string Location, bool Required, string SchemaType);

public record ParameterDiffEntry(DiffChangeType ChangeType, ParameterDiffInfo? Source, ParameterDiffInfo? Target, List<string> ChangedFields);

public record ResponseDiffInfo(int StatusCode, string? Description, string? ContentType, string? SchemaJson);

/// <summary>
/// PropertyChanges is optional and defaults to null, so callers without schema-level detail can
/// omit it.
/// </summary>
public record ResponseDiffEntry(DiffChangeType ChangeType, ResponseDiffInfo? Source, ResponseDiffInfo? Target, List<string> ChangedFields, List<SchemaPropertyDiffEntry>? PropertyChanges = null);
