namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// A lightweight snapshot of a schema.
/// </summary>
public record SchemaSnapshotDto(long Id, Guid PublicId, string Name, string JsonSchema);
