using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// The persistent working tree of a spec version: endpoints, schemas and folders cloned with this
/// branch's id, and the snapshot of the main ids they were forked from.
/// Lifecycle is Active -&gt; Merged or Active -&gt; Closed.
/// </summary>
public class SpecBranch : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long SpecVersionId { get; private set; }
    public SpecVersion SpecVersion { get; private set; } = null!;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public BranchStatus Status { get; private set; }

    /// <summary>The ids of main's rows when the branch was forked; one per branch.</summary>
    public SpecBranchSnapshot? BaseSnapshot { get; private set; }

    // Soft delete
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    private SpecBranch() { }

    /// <summary>
    /// Starts an active branch of the given version; the name is stored trimmed.
    /// </summary>
    public static SpecBranch Create(string name, SpecVersion specVersion, string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(specVersion);

        return new SpecBranch
        {
            OrganizationId = specVersion.OrganizationId,
            SpecVersionId = specVersion.Id,
            SpecVersion = specVersion,
            Name = name.Trim(),
            Description = description?.Trim(),
            Status = BranchStatus.Active
        };
    }

    public void MarkAsMerged()
    {
        if (Status != BranchStatus.Active)
            throw new InvalidOperationException("Only active branches can be merged.");
        Status = BranchStatus.Merged;
    }

    public void Close()
    {
        if (Status != BranchStatus.Active)
            throw new InvalidOperationException("Only active branches can be closed.");
        Status = BranchStatus.Closed;
    }
}
