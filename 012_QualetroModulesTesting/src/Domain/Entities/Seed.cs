using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// A stored chain of API calls that prepares (pre-run) and tears down (post-run) test data; each
/// sequence is a JSON array of seed steps.
/// </summary>
public class Seed : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string PreRunSequenceJson { get; private set; } = "[]";
    public string PostRunSequenceJson { get; private set; } = "[]";
    public bool StopOnError { get; private set; } = true;
    public int TimeoutSeconds { get; private set; } = 60;

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private Seed() { } // EF Core constructor

    public static Seed Create(
        long projectId,
        string name,
        string? description,
        string preRunSequenceJson,
        string postRunSequenceJson,
        bool stopOnError = true,
        int timeoutSeconds = 60)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // A zero or negative timeout throws; the default is 60 seconds.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timeoutSeconds);

        // A null sequence becomes the empty JSON array "[]", so neither sequence is ever null.
        return new Seed
        {
            ProjectId = projectId,
            Name = name,
            Description = description,
            PreRunSequenceJson = preRunSequenceJson ?? "[]",
            PostRunSequenceJson = postRunSequenceJson ?? "[]",
            StopOnError = stopOnError,
            TimeoutSeconds = timeoutSeconds
        };
    }

    /// <summary>
    /// The name is stored untrimmed, unlike in ScenarioFolder and ScriptSnippet.
    /// </summary>
    public void UpdateMetadata(string name, string? description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Description = description;
    }

    public void UpdateSequences(string preRunSequenceJson, string postRunSequenceJson, bool stopOnError, int timeoutSeconds)
    {
        // The timeout is checked before anything is assigned, so a bad value leaves the whole seed
        // unchanged.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timeoutSeconds);
        PreRunSequenceJson = preRunSequenceJson ?? "[]";
        PostRunSequenceJson = postRunSequenceJson ?? "[]";
        StopOnError = stopOnError;
        TimeoutSeconds = timeoutSeconds;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
