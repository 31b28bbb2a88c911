using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A typed response header tied to either an <see cref="EndpointResponse"/> (endpoint-scoped)
/// or a <see cref="ResponseComponent"/> (inherited by all endpoints referencing the component).
/// Exactly one of <see cref="EndpointResponseId"/> / <see cref="ResponseComponentId"/> must be set.
/// </summary>
public class ResponseHeader : Entity, ITenantEntity
{
    /// <summary>
    /// Not assigned by Create.
    /// </summary>
    public long OrganizationId { get; private set; }

    /// <summary>Set when this header is endpoint-scoped (belongs to a specific endpoint response).</summary>
    public long? EndpointResponseId { get; private set; }
    public EndpointResponse? EndpointResponse { get; private set; }

    /// <summary>Set when this header is component-scoped (inherited by all endpoints referencing this component).</summary>
    public long? ResponseComponentId { get; private set; }
    public ResponseComponent? ResponseComponent { get; private set; }

    /// <summary>Response header name (e.g., X-Rate-Limit-Limit). Case-insensitive per HTTP/1.1.</summary>
    public string Name { get; private set; } = null!;

    public string? Description { get; private set; }
    public bool Required { get; private set; }

    /// <summary>OpenAPI header schema type.</summary>
    public SchemaType SchemaType { get; private set; }

    /// <summary>Format hint. E.g. "int32", "int64", "float", "double", "date-time".</summary>
    public string? SchemaFormat { get; private set; }

    public string? Example { get; private set; }

    /// <summary>When linked, this endpoint-scoped header is backed by a reusable <see cref="HeaderComponent"/>.</summary>
    public long? HeaderComponentId { get; private set; }
    public HeaderComponent? HeaderComponent { get; private set; }

    /// <summary>
    /// Ordering key; ties are not prevented, and 0 is the default.
    /// </summary>
    public int SortOrder { get; private set; }

    /// <summary>
    /// Private constructor so the scope rule in Create cannot be bypassed.
    /// </summary>
    private ResponseHeader() { }

    /// <summary>Creates a response header scoped to either an endpoint response or a response component.</summary>
    public static ResponseHeader Create(
        long? endpointResponseId,
        long? responseComponentId,
        string name,
        SchemaType schemaType,
        bool required = false,
        string? description = null,
        string? schemaFormat = null,
        string? example = null,
        long? headerComponentId = null,
        int sortOrder = 0)
    {
        // Checked before the scope rule, so a blank name throws even when the scope is also
        // invalid.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Exactly one scope must be set.
        if (endpointResponseId.HasValue == responseComponentId.HasValue)
            throw new ArgumentException("Exactly one of endpointResponseId or responseComponentId must be set.");

        return new ResponseHeader
        {
            EndpointResponseId = endpointResponseId,
            ResponseComponentId = responseComponentId,
            Name = name.Trim(),
            SchemaType = schemaType,
            Required = required,
            Description = description?.Trim(),
            SchemaFormat = schemaFormat,
            Example = example,
            HeaderComponentId = headerComponentId,
            SortOrder = sortOrder,
        };
    }

    /// <summary>
    /// Scope, header-component link and sort order are not changed here; use the dedicated methods.
    /// </summary>
    public void Update(
        string name,
        SchemaType schemaType,
        bool required,
        string? description,
        string? schemaFormat,
        string? example)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name.Trim();
        SchemaType = schemaType;
        Required = required;
        Description = description?.Trim();
        SchemaFormat = schemaFormat;
        Example = example;
    }

    /// <summary>Links this response header to a shared <see cref="HeaderComponent"/> in the reusable library.</summary>
    public void LinkHeaderComponent(long headerComponentId) => HeaderComponentId = headerComponentId;

    /// <summary>
    /// Clearing the link keeps the inline type, format and example values.
    /// </summary>
    public void UnlinkHeaderComponent() => HeaderComponentId = null;

    public void UpdateSortOrder(int sortOrder) => SortOrder = sortOrder;
}
