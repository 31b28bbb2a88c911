/*
 * Defines a reusable header owned at one of three levels: specification, organization or project.
 * The factory used sets OwnerLevel and the matching owner id, and nulls the other owner ids. After
 * creation, Update rewrites the descriptive and schema fields but leaves the owner level and owner
 * ids alone. SetSpecVersion, SetRefPath, LinkSchema and UnlinkSchema each change a single field.
 * Delete is a soft delete: it flags the row and stamps the time and actor instead of removing
 * anything.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class HeaderComponent : AuditableEntity, ISoftDeletable, INullableTenantEntity
{
    /// <summary>
    /// Tells which owner id is meaningful; only the three factories assign it, so it cannot change
    /// after creation.
    /// </summary>
    public HeaderComponentOwnerLevel OwnerLevel { get; private set; }
    /// <summary>
    /// The factories set only the id that matches OwnerLevel and leave the others null. The
    /// organization and project factories also leave SpecVersionId null; only Create or
    /// SetSpecVersion fills it.
    /// </summary>
    public long? OrganizationId { get; private set; }
    public long? ProjectId { get; private set; }
    public long? ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }

    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public bool Required { get; private set; }
    public bool IsDeprecated { get; private set; }

    public SchemaType SchemaType { get; private set; }
    public string? SchemaFormat { get; private set; }
    public string? Example { get; private set; }
    public string? DefaultValue { get; private set; }

    /// <summary>
    /// LinkSchema, UnlinkSchema and Update change only SchemaId; nothing here updates the Schema
    /// navigation to match it.
    /// </summary>
    public long? SchemaId { get; private set; }
    public Schema? Schema { get; private set; }

    public string? RefPath { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Private, so code outside the class must build instances through the static factories below.
    /// </summary>
    private HeaderComponent() { }

    public static HeaderComponent Create(
        long apiSpecificationId,
        string name,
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
        // Rejects a null, empty or whitespace name. The stored name is trimmed, so "  X-Trace-Id "
        // becomes "X-Trace-Id".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Zero or negative ids throw ArgumentOutOfRangeException; specVersionId and schemaId are
        // not checked at all.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(apiSpecificationId);

        return new HeaderComponent
        {
            OwnerLevel = HeaderComponentOwnerLevel.Specification,
            ApiSpecificationId = apiSpecificationId,
            OrganizationId = null,
            ProjectId = null,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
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
    /// Has no schemaId, specVersionId or refPath parameters, so these start null and can only be
    /// filled later through LinkSchema, SetRefPath or Update.
    /// </summary>
    public static HeaderComponent CreateForOrganization(
        long organizationId,
        string name,
        SchemaType schemaType,
        bool required = false,
        string? description = null,
        string? schemaFormat = null,
        string? example = null,
        string? defaultValue = null,
        bool isDeprecated = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(organizationId);

        return new HeaderComponent
        {
            OwnerLevel = HeaderComponentOwnerLevel.Organization,
            OrganizationId = organizationId,
            ProjectId = null,
            ApiSpecificationId = null,
            SpecVersionId = null,
            Name = name.Trim(),
            Required = required,
            Description = description?.Trim(),
            SchemaType = schemaType,
            SchemaFormat = schemaFormat,
            Example = example,
            DefaultValue = defaultValue,
            IsDeprecated = isDeprecated
        };
    }

    /// <summary>
    /// Mirrors CreateForOrganization but anchors the header to a project; it accepts no schema link
    /// or ref path either.
    /// </summary>
    public static HeaderComponent CreateForProject(
        long projectId,
        string name,
        SchemaType schemaType,
        bool required = false,
        string? description = null,
        string? schemaFormat = null,
        string? example = null,
        string? defaultValue = null,
        bool isDeprecated = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(projectId);

        return new HeaderComponent
        {
            OwnerLevel = HeaderComponentOwnerLevel.Project,
            ProjectId = projectId,
            OrganizationId = null,
            ApiSpecificationId = null,
            SpecVersionId = null,
            Name = name.Trim(),
            Required = required,
            Description = description?.Trim(),
            SchemaType = schemaType,
            SchemaFormat = schemaFormat,
            Example = example,
            DefaultValue = defaultValue,
            IsDeprecated = isDeprecated
        };
    }

    /// <summary>
    /// Overwrites every listed field, including with null. Passing null for description clears it,
    /// and leaving out refPath (which defaults to null) clears any existing RefPath.
    /// </summary>
    public void Update(
        string name,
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

        Name = name.Trim();
        Required = required;
        Description = description?.Trim();
        SchemaType = schemaType;
        SchemaFormat = schemaFormat;
        SchemaId = schemaId;
        Example = example;
        DefaultValue = defaultValue;
        IsDeprecated = isDeprecated;
        RefPath = refPath?.Trim();
    }

    /// <summary>
    /// Not validated and allowed on any owner level, including organization and project components.
    /// </summary>
    public void SetSpecVersion(long specVersionId) => SpecVersionId = specVersionId;
    public void SetRefPath(string refPath)
    {
        // Unlike Update, which accepts null and clears the path, this setter rejects a blank path.
        ArgumentException.ThrowIfNullOrWhiteSpace(refPath);
        RefPath = refPath.Trim();
    }
    public void LinkSchema(long schemaId) => SchemaId = schemaId;
    public void UnlinkSchema() => SchemaId = null;
    /// <summary>
    /// Calling this again overwrites DeletedAt with the later time and replaces DeletedBy, even
    /// with null.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
