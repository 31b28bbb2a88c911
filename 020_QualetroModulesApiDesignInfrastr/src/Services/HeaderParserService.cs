/*
 * Immutable records carrying header fields as nullable strings and flags, compared by value.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

using System.Text.Json.Nodes;

public record ParsedHeaderComponent(
    string Name,
    string? Description,
    bool Required,
    string? SchemaType,
    string? SchemaFormat,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    string? SchemaRef);

/// <summary>
/// HeaderComponentRef is optional and defaults to null when omitted.
/// </summary>
public record ParsedResponseHeader(
    string Name,
    string? Description,
    bool Required,
    string? SchemaType,
    string? SchemaFormat,
    string? Example,
    string? HeaderComponentRef = null);
