/*
 * Models a reusable parameter definition for an API specification as an entity whose properties
 * have private setters, so state changes only through its factory and methods. Create and Update
 * both reject a blank name, trim the name, description and reference path, and force Required on
 * for path parameters. Other text values such as format, example and default are stored exactly as
 * passed. SpecVersionId, RefPath and SchemaId can also be changed one at a time through the
 * smaller setter methods, and Delete marks the row as removed with a UTC timestamp instead of
 * discarding the object.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Represents a reusable parameter definition under the OAS "components.parameters" key.
/// Can be referenced from EndpointParameter via RefPath.
/// </summary>
public class ParameterComponent : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = null!;
    public ParameterLocation In { get; private set; }
    public bool Required { get; private set; }
    public string? Description { get; private set; }
    public SchemaType SchemaType { get; private set; }
    public string? SchemaFormat { get; private set; }
    public long? SchemaId { get; private set; }
    public Schema? Schema { get; private set; }
    public string? Example { get; private set; }
    public string? DefaultValue { get; private set; }
    public bool IsDeprecated { get; private set; }
    /// <summary>
    /// Optional reference path; Create and Update store it trimmed or null, while SetRefPath
    /// refuses null or blank input.
    /// </summary>
    public string? RefPath { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Parameterless and private, so code outside the class has to go through Create to build an
    /// instance.
    /// </summary>
    private ParameterComponent() { }

    public static ParameterComponent Create(
        long apiSpecificationId,
        string name,
        ParameterLocation location,
        SchemaType schemaType,
        bool required = false,
        string? description = null,
        string? schemaFormat = null,
        long? schemaId = null,
        string? example = null,
        string? defaultValue = null,
        bool isDeprecated = false,
        long? specVersionId = null,
        string? refPath = null)
    {
        // Throws on a null, empty or whitespace-only name before anything is built; the stored
        // name is trimmed, so "  limit " becomes "limit".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // OAS spec requires path parameters to always be required.
        if (location == ParameterLocation.Path)
            required = true;

        // Example: a call with location Path and required false stores Required as true, while a
        // Query parameter keeps whatever flag was passed.
        return new ParameterComponent
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            In = location,
            Required = required,
            Description = description?.Trim(),
            SchemaType = schemaType,
            SchemaFormat = schemaFormat,
            SchemaId = schemaId,
            Example = example,
            DefaultValue = defaultValue,
            IsDeprecated = isDeprecated,
            RefPath = refPath?.Trim()
        };
    }

    /// <summary>
    /// Replaces every field at once rather than patching: passing null for description, format,
    /// schema id, example or default clears that value, and omitting refPath sets RefPath to null.
    /// SpecVersionId is not touched here.
    /// </summary>
    public void Update(
        string name,
        ParameterLocation location,
        SchemaType schemaType,
        bool required,
        string? description,
        string? schemaFormat,
        long? schemaId,
        string? example,
        string? defaultValue,
        bool isDeprecated,
        string? refPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        this.Name = name.Trim();
        this.In = location;
        // OAS spec requires path parameters to always be required.
        this.Required = location == ParameterLocation.Path || required;
        this.Description = description?.Trim();
        this.SchemaType = schemaType;
        this.SchemaFormat = schemaFormat;
        this.SchemaId = schemaId;
        this.Example = example;
        this.DefaultValue = defaultValue;
        this.IsDeprecated = isDeprecated;
        this.RefPath = refPath?.Trim();
    }

    public void SetSpecVersion(long specVersionId) => this.SpecVersionId = specVersionId;

    public void SetRefPath(string refPath)
    {
        // Unlike Create and Update, which accept a null reference path and store null, this method
        // only accepts a non-blank value, so it can set a reference but never clear one.
        ArgumentException.ThrowIfNullOrWhiteSpace(refPath);
        this.RefPath = refPath.Trim();
    }

    /// <summary>
    /// Changes only the id; SchemaType and SchemaFormat keep their values, which is what
    /// UnlinkSchema relies on as the fallback.
    /// </summary>
    public void LinkSchema(long schemaId) => this.SchemaId = schemaId;

    /// <summary>Removes a link to a shared schema. The component falls back to inline SchemaType/SchemaFormat.</summary>
    public void UnlinkSchema() => this.SchemaId = null;

    /// <summary>
    /// Soft delete: the object stays in place with IsDeleted set, and no method in this class sets
    /// it back to false. Calling it twice overwrites DeletedAt and DeletedBy with the later values.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        this.IsDeleted = true;
        this.DeletedAt = DateTime.UtcNow;
        this.DeletedBy = deletedBy;
    }
}
