using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// API request body content information DTO
/// </summary>
/// <param name="Required">Whether it is mandatory</param>
/// <param name="ContentType">Content type (e.g., application/json)</param>
/// <param name="Description">Request body description</param>
/// <param name="SchemaName">Schema name</param>
/// <param name="SchemaJson">Schema JSON</param>
/// <param name="Example">Request body example</param>
public record RequestBodyDiffInfo(
    bool Required,
    string? ContentType,
    string? Description,
    string? SchemaName,
    string? SchemaJson,
    string? Example);

/// <summary>
/// API Request Body Change Record
/// </summary>
/// <param name="ChangeType">Change type</param>
/// <param name="Source">Source request body information</param>
/// <param name="Target">Target request body information</param>
/// <param name="ChangedFields">Changed fields list</param>
/// <param name="PropertyChanges">Attribute level change list (Breaking Change detection)</param>
public record RequestBodyDiffEntry(
    DiffChangeType ChangeType,
    RequestBodyDiffInfo? Source,
    RequestBodyDiffInfo? Target,
    List<string> ChangedFields,
    List<SchemaPropertyDiffEntry>? PropertyChanges = null);

/// <summary>
/// Schema property change record
/// </summary>
/// <param name="ChangeType">Change type</param>
/// <param name="PropertyName">Property Name</param>
/// <param name="SourceType">Source property type</param>
/// <param name="TargetType">Target property type</param>
/// <param name="IsRequired">Is it required?</param>
/// <param name="SourceRequired">Whether it is mandatory in the source</param>
/// <param name="TargetRequired">Is it mandatory in the target?</param>
public record SchemaPropertyDiffEntry(
    DiffChangeType ChangeType,
    string PropertyName,
    string? SourceType,
    string? TargetType,
    bool IsRequired,
    bool SourceRequired = false,
    bool TargetRequired = false);

/// <summary>
/// Enum Value Change Record
/// </summary>
/// <param name="ChangeType">Change type</param>
/// <param name="Value">Enum value</param>
public record EnumValueDiffEntry(
    DiffChangeType ChangeType,
    string Value);
