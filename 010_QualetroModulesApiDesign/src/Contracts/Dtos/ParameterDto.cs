/*
 * Positional record carrying one API parameter's location, schema type and format, example,
 * default value, deprecation flag and sort order; the last four members default to null, so
 * callers may omit the schema link, row version and schema JSON.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ParameterDto(Guid Id, string Name, ParameterLocation In, string? Description, bool Required,
    SchemaType SchemaType, string? SchemaFormat, string? Example, string? DefaultValue, bool IsDeprecated, int SortOrder,
    Guid? SchemaId = null, string? SchemaName = null, string? RowVersion = null, string? SchemaJson = null);
