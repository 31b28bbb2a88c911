/*
 * Defines immutable record shapes for an API endpoint's contract, its request body and its
 * responses. It converts the contract record to and from compact camelCase JSON, with
 * serialization and deserialization sharing one set of serializer options.
 */
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointRequestBodyContextDto(
    string ContentType,
    bool Required,
    string? Description,
    string? SchemaName);

public record EndpointResponseContextDto(
    int StatusCode,
    string? Description,
    string? SchemaName);

public record EndpointBasicInfoDto(
    long Id,
    Guid PublicId,
    string Path,
    string Method);

public record EndpointContractDto(
    long Id,
    Guid PublicId,
    string Path,
    string Method,
    string? RequestBodySchemaJson,
    IReadOnlyList<EndpointResponseSchemaDto> ResponseSchemas,
    long? SpecVersionId = null,
    string? ComponentSchemasJson = null);

public record EndpointResponseSchemaDto(
    int StatusCode,
    string? SchemaJson,
    Guid? SchemaId);

public static class EndpointContractJson
{
    /// <summary>
    /// Both Serialize and Deserialize use this one instance, so property names are written and read
    /// in the same camelCase form, such as statusCode.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static string Serialize(EndpointContractDto contract)
        => JsonSerializer.Serialize(contract, Options);

    /// <summary>
    /// Returns null when the JSON text is the literal null; malformed JSON throws JsonException.
    /// </summary>
    public static EndpointContractDto? Deserialize(string json)
        => JsonSerializer.Deserialize<EndpointContractDto>(json, Options);
}
