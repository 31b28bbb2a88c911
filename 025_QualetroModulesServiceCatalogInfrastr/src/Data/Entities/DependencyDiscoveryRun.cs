using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

/// <summary>One run of dependency discovery over a project, with what it found and did.</summary>
public class DependencyDiscoveryRun : Entity
{
    public long OrganizationId { get; set; }
    public long ProjectId { get; set; }
    public Guid ProjectPublicId { get; set; }
    /// <summary>
    /// Stored as the enum name, at most 20 characters.
    /// </summary>
    public DiscoveryRunType RunType { get; set; }
    /// <summary>
    /// Nullable: a run need not have a user behind it.
    /// </summary>
    public long? RunByUserId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Null until a completion time is recorded.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
    public int SuggestionsFound { get; set; }
    public int Added { get; set; }
    public int Updated { get; set; }
    public int SkippedRejected { get; set; }
    public int SkippedActive { get; set; }
}
