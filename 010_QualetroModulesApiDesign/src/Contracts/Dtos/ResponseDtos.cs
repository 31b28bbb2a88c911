/*
 * Describes an API response and its headers; a response can nest a list of header records.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// The first seven fields are required, and the rest default to null when omitted.
/// </summary>
public record ResponseDto(
    Guid Id,
    int StatusCode,
    string Description,
    string ContentType,
    string SchemaJson,
    string Example,
    string Headers,
    Guid? SchemaId = null,
    string? SchemaName = null,
    string? RowVersion = null,
    Guid? ResponseComponentId = null,
    string? ResponseComponentName = null,
    List<ResponseHeaderDto>? ResponseHeaders = null,
    string? ExampleFixtureName = null,
    string? ExampleFixturePipe = null);

/// <summary>
/// Every field must be passed, because none has a default, including the nullable component fields.
/// </summary>
public record ResponseHeaderDto(
    Guid Id,
    string Name,
    bool Required,
    string SchemaType,
    string SchemaFormat,
    string Description,
    string Example,
    Guid? HeaderComponentId,
    string? HeaderComponentName,
    int SortOrder);
