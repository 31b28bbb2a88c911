using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Recorded state of an environment's resources (built on an optional base seed) that can be
/// restored before tests; a restore may re-record the state.
/// </summary>
public class Snapshot : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public long EnvironmentId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public SnapshotType Type { get; private set; }
    public long? BaseSeedId { get; private set; }
    public string RecordedStateJson { get; private set; } = "[]";
    public string? WarningsJson { get; private set; }
    public DateTime? LastRestoredAt { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private Snapshot() { } // EF Core constructor

    public static Snapshot Create(
        long projectId,
        long environmentId,
        string name,
        string? description,
        SnapshotType type,
        long? baseSeedId,
        string recordedStateJson,
        string? warningsJson = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(recordedStateJson);

        return new Snapshot
        {
            ProjectId = projectId,
            EnvironmentId = environmentId,
            Name = name,
            Description = description,
            Type = type,
            BaseSeedId = baseSeedId,
            RecordedStateJson = recordedStateJson,
            WarningsJson = warningsJson
        };
    }

    /// <summary>
    /// Stamps the restore time and stores the state re-recorded during it.
    /// </summary>
    public void MarkRestored(string recordedStateJson, string? warningsJson)
    {
        ArgumentNullException.ThrowIfNull(recordedStateJson);
        RecordedStateJson = recordedStateJson;
        WarningsJson = warningsJson;
        LastRestoredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Detaches the snapshot from its base seed (the seed is being deleted).
    /// </summary>
    public void ClearBaseSeed()
    {
        BaseSeedId = null;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
