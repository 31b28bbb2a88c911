/*
 * Holds the merge rules for one API specification: the minimum number of reviewers, whether
 * breaking changes need an admin, auto-merge, and whether all conflicts must be resolved. New
 * policies start at one reviewer, admin required for breaking changes, no auto-merge and all
 * conflicts resolved. Update replaces all four rules at once.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class MergePolicy : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }

    // Merge rules
    public int MinReviewers { get; private set; }
    public bool RequireAdminForBreaking { get; private set; }
    public bool AutoMergeIfNoBreaking { get; private set; }
    public bool RequireAllConflictsResolved { get; private set; }

    private MergePolicy() { }

    /// <summary>
    /// Sets the specification id, but OrganizationId is left at 0.
    /// </summary>
    public static MergePolicy CreateDefault(long apiSpecificationId)
    {
        return new MergePolicy
        {
            ApiSpecificationId = apiSpecificationId,
            MinReviewers = 1,
            RequireAdminForBreaking = true,
            AutoMergeIfNoBreaking = false,
            RequireAllConflictsResolved = true
        };
    }

    public void Update(
        int minReviewers,
        bool requireAdminForBreaking,
        bool autoMergeIfNoBreaking,
        bool requireAllConflictsResolved)
    {
        // Only the lower bound is enforced: 0 or a negative value throws ArgumentException, and
        // there is no upper limit.
        if (minReviewers < 1)
            throw new ArgumentException("Minimum reviewers must be at least 1.", nameof(minReviewers));

        MinReviewers = minReviewers;
        RequireAdminForBreaking = requireAdminForBreaking;
        AutoMergeIfNoBreaking = autoMergeIfNoBreaking;
        RequireAllConflictsResolved = requireAllConflictsResolved;
    }

    /// <summary>
    /// A fresh instance is built on every read, with both ids at 0, so changing one copy does not
    /// affect the next.
    /// </summary>
    public static MergePolicy Default => new()
    {
        MinReviewers = 1,
        RequireAdminForBreaking = true,
        AutoMergeIfNoBreaking = false,
        RequireAllConflictsResolved = true
    };
}
