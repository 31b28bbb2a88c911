using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// A reusable script of a project that pre-request and post-response scripts can insert; Tags is a
/// JSON array.
/// </summary>
public class ScriptSnippet : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string Code { get; private set; } = null!;
    public string? Tags { get; private set; }
    /// <summary>
    /// Starts at 0; no method here changes it.
    /// </summary>
    public int UsageCount { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private ScriptSnippet() { } // EF Core constructor

    public static ScriptSnippet Create(long projectId, string name, string? description, string code, string? tags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Code may be empty but not null; the name is trimmed before it is stored.
        ArgumentNullException.ThrowIfNull(code);

        return new ScriptSnippet
        {
            ProjectId = projectId,
            Name = name.Trim(),
            Description = description,
            Code = code,
            Tags = tags
        };
    }

    /// <summary>
    /// Replaces every field; a null description or null tags clear the old values.
    /// </summary>
    public void Update(string name, string? description, string code, string? tags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(code);
        Name = name.Trim();
        Description = description;
        Code = code;
        Tags = tags;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
