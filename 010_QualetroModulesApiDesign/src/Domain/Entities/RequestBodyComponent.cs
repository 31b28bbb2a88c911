/*
 * Models a reusable request body for an API specification, carrying a content type, an optional
 * link to a shared schema by id, optional inline schema JSON, an example and an optional reference
 * path. Create and Update both reject a blank name and trim the name, description and reference
 * path, while content type, schema JSON and example are stored as given. Required is stored
 * exactly as passed, with no rule that forces it. Delete soft-deletes by setting flags and a UTC
 * timestamp.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Represents a reusable request body definition under the OAS "components.requestBodies" key.
/// Can be referenced from an Endpoint via RefPath.
/// </summary>
public class RequestBodyComponent : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    /// <summary>
    /// This initializer only matters for instances not built through Create, because Create always
    /// assigns ContentType from its own parameter, which also defaults to "application/json".
    /// </summary>
    public string ContentType { get; private set; } = "application/json";
    public bool Required { get; private set; }
    public long? SchemaId { get; private set; }
    public Schema? Schema { get; private set; }
    public string? SchemaJson { get; private set; }
    public string? Example { get; private set; }
    public string? RefPath { get; private set; }
    public bool IsDeprecated { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private RequestBodyComponent() { }

    public static RequestBodyComponent Create(
        long apiSpecificationId,
        string name,
        bool required = false,
        string? description = null,
        string contentType = "application/json",
        long? schemaId = null,
        string? schemaJson = null,
        string? example = null,
        long? specVersionId = null,
        string? refPath = null,
        bool isDeprecated = false)
    {
        // Validation happens before the object is created, so a blank name leaves nothing
        // half-built.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new RequestBodyComponent
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            Required = required,
            Description = description?.Trim(),
            ContentType = contentType,
            SchemaId = schemaId,
            SchemaJson = schemaJson,
            Example = example,
            RefPath = refPath?.Trim(),
            IsDeprecated = isDeprecated
        };
    }

    /// <summary>
    /// Overwrites every field; because isDeprecated and refPath have defaults, a caller that omits
    /// them sets IsDeprecated to false and RefPath to null even if they were set before.
    /// </summary>
    public void Update(
        string name,
        bool required,
        string? description,
        string contentType,
        long? schemaId,
        string? schemaJson,
        string? example,
        string? refPath = null,
        bool isDeprecated = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        this.Name = name.Trim();
        this.Required = required;
        this.Description = description?.Trim();
        this.ContentType = contentType;
        // SchemaId and SchemaJson are written independently, so both can hold values at the same
        // time after this call.
        this.SchemaId = schemaId;
        this.SchemaJson = schemaJson;
        this.Example = example;
        this.RefPath = refPath?.Trim();
        this.IsDeprecated = isDeprecated;
    }

    public void SetSpecVersion(long specVersionId) => this.SpecVersionId = specVersionId;

    public void SetRefPath(string refPath)
    {
        // Rejects null or blank input; clearing RefPath is only possible through Update.
        ArgumentException.ThrowIfNullOrWhiteSpace(refPath);
        this.RefPath = refPath.Trim();
    }

    /// <summary>
    /// Changes only SchemaId and leaves any SchemaJson in place, so after a later UnlinkSchema the
    /// earlier inline JSON is used again.
    /// </summary>
    public void LinkSchema(long schemaId) => this.SchemaId = schemaId;

    /// <summary>Removes a link to a shared schema. The component falls back to inline SchemaJson.</summary>
    public void UnlinkSchema() => this.SchemaId = null;

    /// <summary>
    /// Marks the row as deleted rather than removing it; a repeated call overwrites DeletedAt and
    /// DeletedBy.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        this.IsDeleted = true;
        this.DeletedAt = DateTime.UtcNow;
        this.DeletedBy = deletedBy;
    }
}
