using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A JSON Schema of a specification (OAS "components.schemas"); BranchId NULL marks the main branch.
/// The structure metadata (StructureHash, PropertyCount, Kind) and the searchable property names are
/// recomputed whenever the JSON changes.
/// </summary>
public class Schema : AuditableEntity, ISoftDeletable, ITenantEntity, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string JsonSchema { get; private set; } = "{}";
    /// <summary>Top-level property names separated by spaces, for search; null until computed.</summary>
    public string? SearchablePropertyNames { get; private set; }
    public string? RefPath { get; private set; }
    public string? StructureHash { get; private set; }
    public int PropertyCount { get; private set; }
    public SchemaKind Kind { get; private set; }
    public long? BranchId { get; private set; }
    public long? SourceEntityId { get; private set; }

    // Soft delete
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private Schema() { }

    /// <summary>
    /// Name is required and stored trimmed; an empty JSON text is stored as "{}".
    /// </summary>
    public static Schema Create(
        long apiSpecificationId,
        string name,
        string jsonSchema,
        string? description = null,
        long? specVersionId = null,
        string? refPath = null,
        long? branchId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var schema = new Schema
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            Description = description,
            RefPath = refPath,
            BranchId = branchId
        };
        schema.SetJson(jsonSchema);
        return schema;
    }

    /// <summary>
    /// Overwrites name, JSON and description; RefPath is replaced only when one is given.
    /// </summary>
    public void Update(string name, string jsonSchema, string? description, string? refPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name.Trim();
        Description = description;
        if (refPath is not null)
            RefPath = refPath;
        SetJson(jsonSchema);
    }

    public void SetRefPath(string? refPath) => RefPath = refPath;
    public void SetSpecVersion(long specVersionId) => SpecVersionId = specVersionId;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    public void Restore()
    {
        IsDeleted = false;
        DeletedAt = null;
        DeletedBy = null;
    }

    /// <summary>
    /// Copies the schema into a branch; the copy remembers its source through SourceEntityId.
    /// </summary>
    public Schema CloneForBranch(long branchId)
    {
        return new Schema
        {
            OrganizationId = OrganizationId,
            ApiSpecificationId = ApiSpecificationId,
            SpecVersionId = SpecVersionId,
            Name = Name,
            Description = Description,
            JsonSchema = JsonSchema,
            SearchablePropertyNames = SearchablePropertyNames,
            RefPath = RefPath,
            StructureHash = StructureHash,
            PropertyCount = PropertyCount,
            Kind = Kind,
            BranchId = branchId,
            SourceEntityId = Id
        };
    }

    /// <summary>
    /// The top-level property names of a JSON Schema joined by spaces; empty (not null, so the
    /// backfill sees the row as done) when there are none or the text is not valid JSON.
    /// </summary>
    public static string ExtractPropertyNames(string? jsonSchema) =>
        string.IsNullOrWhiteSpace(jsonSchema)
            ? string.Empty
            : string.Join(' ', SchemaPropertyExtractor.GetTopLevelPropertyNames(jsonSchema));

    private void SetJson(string? jsonSchema)
    {
        JsonSchema = string.IsNullOrWhiteSpace(jsonSchema) ? "{}" : jsonSchema;
        SearchablePropertyNames = ExtractPropertyNames(JsonSchema);
        StructureHash = SchemaStructureHash.Compute(JsonSchema);
        PropertyCount = SchemaStructureHash.CountTopLevelProperties(JsonSchema);
        Kind = SchemaKindDetector.DetectSchemaKind(JsonSchema);
    }
}
