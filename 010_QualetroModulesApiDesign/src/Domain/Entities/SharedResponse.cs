using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A response kept in a component library for use by many specifications. Version starts at 1 and
/// goes up with every update, so a linked specification can tell that it is behind.
/// </summary>
public class SharedResponse : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ComponentLibraryId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string ContentType { get; private set; } = "application/json";
    public string? SchemaJson { get; private set; }
    /// <summary>Response headers as serialized JSON.</summary>
    public string? Headers { get; private set; }
    public string? Example { get; private set; }
    public string? RefPath { get; private set; }
    public int Version { get; private set; } = 1;
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private SharedResponse() { }

    /// <summary>A blank content type falls back to application/json.</summary>
    public static SharedResponse Create(
        long componentLibraryId,
        string name,
        string? description = null,
        string? contentType = null,
        string? schemaJson = null,
        string? headers = null,
        string? example = null,
        string? refPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new SharedResponse
        {
            ComponentLibraryId = componentLibraryId,
            Name = name.Trim(),
            Description = description,
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/json" : contentType.Trim(),
            SchemaJson = schemaJson,
            Headers = headers,
            Example = example,
            RefPath = refPath,
            Version = 1
        };
    }

    /// <summary>Overwrites every field and raises Version by one.</summary>
    public void Update(
        string name,
        string? description,
        string? contentType,
        string? schemaJson,
        string? headers,
        string? example)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name.Trim();
        Description = description;
        ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/json" : contentType.Trim();
        SchemaJson = schemaJson;
        Headers = headers;
        Example = example;
        Version++;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
