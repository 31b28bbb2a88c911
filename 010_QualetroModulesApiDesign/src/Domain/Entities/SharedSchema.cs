using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A schema kept in a component library for use by many specifications. Version starts at 1 and
/// goes up with every update, so a linked specification can tell that it is behind.
/// </summary>
public class SharedSchema : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ComponentLibraryId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string JsonSchema { get; private set; } = "{}";
    public string? RefPath { get; private set; }
    public int Version { get; private set; } = 1;
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private SharedSchema() { }

    public static SharedSchema Create(
        long componentLibraryId,
        string name,
        string jsonSchema,
        string? description = null,
        string? refPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new SharedSchema
        {
            ComponentLibraryId = componentLibraryId,
            Name = name.Trim(),
            JsonSchema = string.IsNullOrWhiteSpace(jsonSchema) ? "{}" : jsonSchema,
            Description = description,
            RefPath = refPath,
            Version = 1
        };
    }

    /// <summary>Overwrites name, JSON and description and raises Version by one.</summary>
    public void Update(string name, string jsonSchema, string? description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name.Trim();
        JsonSchema = string.IsNullOrWhiteSpace(jsonSchema) ? "{}" : jsonSchema;
        Description = description;
        Version++;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
