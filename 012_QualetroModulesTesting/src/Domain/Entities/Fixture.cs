using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Test data document owned by a project or an organization: the raw text as written (YAML or
/// JSON), its JSON form, and an optional linked API schema it is validated against. Every content
/// change bumps VersionNumber; the versions are kept as <see cref="FixtureVersion"/> rows.
/// </summary>
public class Fixture : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public FixtureOwnerType OwnerType { get; private set; }
    /// <summary>
    /// Project id or organization id, depending on OwnerType.
    /// </summary>
    public long OwnerId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public FixtureFormat Format { get; private set; }
    public string ContentRaw { get; private set; } = null!;
    public string ContentJson { get; private set; } = null!;
    public long? LinkedSchemaId { get; private set; }
    public string? SchemaJson { get; private set; }
    public string? Tags { get; private set; }
    public int VersionNumber { get; private set; } = 1;

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private Fixture() { } // EF Core constructor

    public static Fixture Create(
        FixtureOwnerType ownerType,
        long ownerId,
        string name,
        FixtureFormat format,
        string contentRaw,
        string contentJson,
        string? description = null,
        string? tags = null,
        long? linkedSchemaId = null,
        string? schemaJson = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(contentRaw);
        ArgumentNullException.ThrowIfNull(contentJson);

        return new Fixture
        {
            OrganizationId = ownerType == FixtureOwnerType.Organization ? ownerId : 0,
            OwnerType = ownerType,
            OwnerId = ownerId,
            Name = name,
            Format = format,
            ContentRaw = contentRaw,
            ContentJson = contentJson,
            Description = description,
            Tags = tags,
            LinkedSchemaId = linkedSchemaId,
            SchemaJson = linkedSchemaId.HasValue ? schemaJson : null,
            VersionNumber = 1
        };
    }

    /// <summary>
    /// Replaces the content and bumps VersionNumber by one.
    /// </summary>
    public void UpdateContent(string contentRaw, string contentJson, FixtureFormat format)
    {
        ArgumentNullException.ThrowIfNull(contentRaw);
        ArgumentNullException.ThrowIfNull(contentJson);
        ContentRaw = contentRaw;
        ContentJson = contentJson;
        Format = format;
        VersionNumber++;
    }

    /// <summary>
    /// Replaces name, description, tags and the schema link; without a schema id the schema JSON
    /// is dropped too.
    /// </summary>
    public void UpdateMetadata(string name, string? description, string? tags, long? linkedSchemaId, string? schemaJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Description = description;
        Tags = tags;
        LinkedSchemaId = linkedSchemaId;
        SchemaJson = linkedSchemaId.HasValue ? schemaJson : null;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
