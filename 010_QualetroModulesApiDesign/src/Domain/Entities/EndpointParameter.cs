/*
 * Describes one input of an endpoint: its name, its location, its type and format, a schema link,
 * an example and a default value. Create and Update both enforce one rule: a parameter located in
 * the path is required, whatever the caller passes. A schema or a shared parameter component can
 * be linked or unlinked by id, separately from Update. CloneForBranch copies the definition onto a
 * cloned endpoint in another branch and keeps the same schema and component ids.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Endpoint parameter entity (Path, Query, Header, Cookie)
/// </summary>
public class EndpointParameter : AuditableEntity, ISoftDeletable, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long EndpointId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public ParameterLocation In { get; private set; }
    public string? Description { get; private set; }
    public bool Required { get; private set; }
    public SchemaType SchemaType { get; private set; }
    public string? SchemaFormat { get; private set; }
    public long? SchemaId { get; private set; }
    public string? SchemaJson { get; private set; }
    public Schema? Schema { get; private set; }
    public string? Example { get; private set; }
    public string? DefaultValue { get; private set; }
    public bool IsDeprecated { get; private set; }
    public long? ParameterComponentId { get; private set; }
    public ParameterComponent? ParameterComponent { get; private set; }
    public int SortOrder { get; private set; }
    public long? BranchId { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private EndpointParameter() { }

    public static EndpointParameter Create(
        long endpointId,
        string name,
        ParameterLocation location,
        SchemaType schemaType,
        bool required = false,
        string? description = null,
        long? schemaId = null,
        string? schemaFormat = null,
        string? example = null,
        string? defaultValue = null,
        string? schemaJson = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A path parameter is forced to required, so Create with ParameterLocation.Path and
        // required false still stores Required = true. Other locations keep the caller's value,
        // which is false by default.
        if (location == ParameterLocation.Path)
        {
            required = true;
        }

        return new EndpointParameter
        {
            EndpointId = endpointId,
            Name = name,
            In = location,
            SchemaType = schemaType,
            Required = required,
            Description = description,
            SchemaId = schemaId,
            SchemaFormat = schemaFormat,
            Example = example,
            DefaultValue = defaultValue,
            SchemaJson = schemaJson
        };
    }

    /// <summary>
    /// schemaId defaults to null, so calling Update without it removes any schema link. SchemaJson,
    /// ParameterComponentId and SortOrder are left unchanged.
    /// </summary>
    public void Update(
        string name,
        ParameterLocation location,
        SchemaType schemaType,
        bool required,
        string? description,
        string? schemaFormat,
        string? example,
        string? defaultValue,
        bool isDeprecated,
        long? schemaId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name;
        In = location;
        SchemaType = schemaType;
        // This applies the same path rule as Create, written as an OR. Location Path with required
        // false gives true, while any other location with required false gives false.
        Required = location == ParameterLocation.Path || required;
        Description = description;
        SchemaFormat = schemaFormat;
        Example = example;
        DefaultValue = defaultValue;
        IsDeprecated = isDeprecated;
        SchemaId = schemaId;
    }

    public void LinkSchema(long schemaId) => SchemaId = schemaId;
    public void UnlinkSchema() => SchemaId = null;
    public void LinkParameterComponent(long parameterComponentId) => ParameterComponentId = parameterComponentId;
    public void UnlinkParameterComponent() => ParameterComponentId = null;
    public void UpdateSortOrder(int sortOrder) => SortOrder = sortOrder;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Only the ids are copied for Schema and ParameterComponent, so the copy refers to the same
    /// schema and component rows as the original. The navigation properties stay unset on the new
    /// object. clonedEndpointId becomes the copy's EndpointId.
    /// </summary>
    public EndpointParameter CloneForBranch(long clonedEndpointId, long branchId)
    {
        return new EndpointParameter
        {
            EndpointId = clonedEndpointId,
            Name = Name,
            In = In,
            Description = Description,
            Required = Required,
            SchemaType = SchemaType,
            SchemaFormat = SchemaFormat,
            SchemaId = SchemaId,
            SchemaJson = SchemaJson,
            Example = Example,
            DefaultValue = DefaultValue,
            IsDeprecated = IsDeprecated,
            ParameterComponentId = ParameterComponentId,
            SortOrder = SortOrder,
            BranchId = branchId
        };
    }
}
