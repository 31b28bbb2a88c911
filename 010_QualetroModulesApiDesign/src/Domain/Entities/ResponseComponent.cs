/*
 * Models a reusable response definition for an API specification, holding a content type, an
 * optional shared schema id or inline schema JSON, a free-form Headers string, an example and an
 * optional reference path. Create and Update reject a blank name and trim the name, description
 * and reference path, while the other strings are stored as given. The typed ResponseHeaders
 * collection starts empty, and none of this class's methods add to it or change it. Delete
 * soft-deletes with a UTC timestamp and an optional user id.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Represents a reusable response definition under the OAS "components.responses" key.
/// Can be referenced from EndpointResponse via RefPath instead of independent body fields.
/// </summary>
public class ResponseComponent : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string ContentType { get; private set; } = "application/json";
    public long? SchemaId { get; private set; }
    public Schema? Schema { get; private set; }
    public string? SchemaJson { get; private set; }
    /// <summary>
    /// A plain string stored exactly as given, separate from the ResponseHeaders collection; Update
    /// replaces it, so passing null clears it while typed headers stay untouched.
    /// </summary>
    public string? Headers { get; private set; }
    public string? Example { get; private set; }
    public string? RefPath { get; private set; }
    public bool IsDeprecated { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Typed response headers defined on this response component.
    /// Inherited by all endpoint responses that reference this component via RefPath,
    /// unless explicitly excluded via <see cref="ResponseHeaderExclusion"/>.
    /// </summary>
    public ICollection<ResponseHeader> ResponseHeaders { get; private set; } = new List<ResponseHeader>();

    /// <summary>
    /// Private, so new instances come only from Create.
    /// </summary>
    private ResponseComponent() { }

    public static ResponseComponent Create(
        long apiSpecificationId,
        string name,
        string? description = null,
        string contentType = "application/json",
        long? schemaId = null,
        string? schemaJson = null,
        string? headers = null,
        string? example = null,
        long? specVersionId = null,
        string? refPath = null,
        bool isDeprecated = false)
    {
        // Throws on a null, empty or whitespace-only name; "  NotFound " is stored as "NotFound".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new ResponseComponent
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            Description = description?.Trim(),
            ContentType = contentType,
            SchemaId = schemaId,
            SchemaJson = schemaJson,
            Headers = headers,
            Example = example,
            RefPath = refPath?.Trim(),
            IsDeprecated = isDeprecated
        };
    }

    /// <summary>
    /// Replaces all fields, so null arguments clear the matching values. Omitting refPath or
    /// isDeprecated resets them to null and false. ResponseHeaders and SpecVersionId are left
    /// unchanged.
    /// </summary>
    public void Update(
        string name,
        string? description,
        string contentType,
        long? schemaId,
        string? schemaJson,
        string? headers,
        string? example,
        string? refPath = null,
        bool isDeprecated = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        this.Name = name.Trim();
        this.Description = description?.Trim();
        this.ContentType = contentType;
        this.SchemaId = schemaId;
        this.SchemaJson = schemaJson;
        this.Headers = headers;
        this.Example = example;
        this.RefPath = refPath?.Trim();
        this.IsDeprecated = isDeprecated;
    }

    public void SetSpecVersion(long specVersionId) => this.SpecVersionId = specVersionId;

    public void SetRefPath(string refPath)
    {
        // Accepts only a non-blank value, so this can set or replace the reference but cannot
        // clear it.
        ArgumentException.ThrowIfNullOrWhiteSpace(refPath);
        this.RefPath = refPath.Trim();
    }

    /// <summary>
    /// Sets only the id; SchemaJson is kept, so UnlinkSchema can fall back to it.
    /// </summary>
    public void LinkSchema(long schemaId) => this.SchemaId = schemaId;

    /// <summary>Removes a link to a shared schema. The component falls back to inline SchemaJson.</summary>
    public void UnlinkSchema() => this.SchemaId = null;

    /// <summary>
    /// Soft delete: the row is flagged rather than removed, and its ResponseHeaders collection is
    /// left as it is.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        this.IsDeleted = true;
        this.DeletedAt = DateTime.UtcNow;
        this.DeletedBy = deletedBy;
    }
}
