/*
 * Records an endpoint's request side: header parameters, plus the body's schema JSON, example,
 * content type and required flag.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointRequestContractDto(
    IReadOnlyList<EndpointHeaderParameterDto> HeaderParameters,
    bool HasRequestBody,
    string? RequestBodySchemaJson,
    string? RequestBodyExample,
    string? RequestBodyContentType,
    bool RequestBodyRequired);

/// <summary>
/// Name and SchemaType are non-nullable, while Example, DefaultValue and Description may be null.
/// </summary>
public record EndpointHeaderParameterDto(string Name, bool Required, string SchemaType, string? Example, string? DefaultValue, string? Description);
