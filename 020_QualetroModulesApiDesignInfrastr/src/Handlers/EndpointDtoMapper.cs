/*
 * Maps Endpoint entities into row, overview and DTO shapes, and resolves the schema and example
 * content of request bodies and responses. The three expression projections count only the
 * parameters and responses whose IsDeleted is false. ToDto then turns an EndpointRow into an
 * EndpointDto, using ParseTags and base64 encoding along the way. The two resolve methods merge an
 * item's own content with its linked component, but with opposite precedence.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

internal static class EndpointDtoMapper
{
    /// <summary>
    /// As an expression tree rather than a delegate, this can be handed to a LINQ Select over a
    /// queryable source.
    /// </summary>
    public static readonly Expression<Func<Endpoint, EndpointRow>> RowProjection = e => new EndpointRow(
        e.PublicId,
        e.Path,
        e.Method,
        e.Summary,
        e.OperationId,
        e.Tags,
        e.IsDeprecated,
        e.Parameters.Count(p => !p.IsDeleted),
        e.Responses.Count(r => !r.IsDeleted),
        e.SortOrder,
        e.FolderId,
        e.CreatedAt,
        e.ModifiedAt,
        e.RowVersion,
        e.SpecVersionId);

    public static readonly Expression<Func<Endpoint, ProjectEndpointOverviewRow>> OverviewRowProjection = e =>
        new ProjectEndpointOverviewRow(
            e.PublicId,
            e.ApiSpecificationId,
            e.SpecVersionId,
            e.Path,
            e.Method,
            e.Summary,
            e.OperationId,
            e.Tags,
            e.IsDeprecated,
            e.Parameters.Count(p => !p.IsDeleted),
            e.Responses.Count(r => !r.IsDeleted));

    /// <summary>
    /// The folder and version ids come from the caller rather than the row, and the row version
    /// bytes become a base64 string.
    /// </summary>
    public static EndpointDto ToDto(
        EndpointRow row,
        Guid? folderPublicId,
        Guid? versionPublicId = null) => new(
        row.PublicId,
        row.Path,
        row.Method,
        row.Summary,
        row.OperationId,
        ParseTags(row.TagsJson),
        row.IsDeprecated,
        row.ParameterCount,
        row.ResponseCount,
        row.SortOrder,
        folderPublicId,
        row.CreatedAt,
        row.ModifiedAt,
        Convert.ToBase64String(row.RowVersion),
        versionPublicId);

    /// <summary>
    /// Tags and the row version are left null, and the folder and version ids default, so this DTO
    /// carries only the endpoint's own fields.
    /// </summary>
    public static readonly Expression<Func<Endpoint, EndpointDto>> ToDiffDto = e => new EndpointDto(
        e.PublicId,
        e.Path,
        e.Method,
        e.Summary,
        e.OperationId,
        null,
        e.IsDeprecated,
        e.Parameters.Count(p => !p.IsDeleted),
        e.Responses.Count(r => !r.IsDeleted),
        e.SortOrder,
        default,
        e.CreatedAt,
        e.ModifiedAt,
        null,
        default);

    public static (string? schemaJson, Guid? schemaPublicId, string? schemaName, string? example) ResolveRequestBodyContent(EndpointRequestBody requestBody)
    {
        // When SchemaId is set, the linked schema's JsonSchema is used, which is null if Schema is
        // not loaded. Otherwise the inline SchemaJson is used.
        var ownSchemaJson = requestBody.SchemaId.HasValue ? requestBody.Schema?.JsonSchema : requestBody.SchemaJson;
        var component = requestBody.RequestBodyComponent;
        if (component is null)
        {
            return (ownSchemaJson, requestBody.Schema?.PublicId, requestBody.Schema?.Name, requestBody.Example);
        }

        var componentSchemaJson = component.SchemaId.HasValue ? component.Schema?.JsonSchema : component.SchemaJson;
        // For request bodies the endpoint's own values win. For example, an own Example "a" over a
        // component Example "b" yields "a".
        return (
            ownSchemaJson ?? componentSchemaJson,
            requestBody.Schema?.PublicId ?? component.Schema?.PublicId,
            requestBody.Schema?.Name ?? component.Schema?.Name,
            requestBody.Example ?? component.Example);
    }

    public static (string? schemaJson, Guid? schemaPublicId, string? schemaName, string? example) ResolveResponseContent(EndpointResponse response)
    {
        var ownSchemaJson = response.SchemaId.HasValue ? response.Schema?.JsonSchema : response.SchemaJson;
        var component = response.ResponseComponent;
        if (component is null)
        {
            return (ownSchemaJson, response.Schema?.PublicId, response.Schema?.Name, response.Example);
        }

        var componentSchemaJson = component.SchemaId.HasValue ? component.Schema?.JsonSchema : component.SchemaJson;
        // For responses the precedence is reversed: component values win, and the response's own
        // values fill only the nulls.
        return (
            componentSchemaJson ?? ownSchemaJson,
            component.Schema?.PublicId ?? response.Schema?.PublicId,
            component.Schema?.Name ?? response.Schema?.Name,
            component.Example ?? response.Example);
    }

    /// <summary>
    /// Returns null for null or empty input and for malformed JSON. The JSON literal null also
    /// deserializes to null.
    /// </summary>
    public static string[]? ParseTags(string? tagsJson)
    {
        if (string.IsNullOrEmpty(tagsJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<string[]>(tagsJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
