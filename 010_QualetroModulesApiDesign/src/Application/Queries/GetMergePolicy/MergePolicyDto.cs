namespace Qualetro.Modules.ApiDesign.Application.Queries.GetMergePolicy;

/// <summary>
/// Read DTO for the per-spec merge policy. IsDefault marks a policy that
/// has not been set explicitly for the spec.
/// </summary>
public record MergePolicyDto(
    int MinReviewers,
    bool RequireAdminForBreaking,
    bool AutoMergeIfNoBreaking,
    bool RequireAllConflictsResolved,
    bool IsDefault
);
