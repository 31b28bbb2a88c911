using Qualetro.Shared.Authorization;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.MergeEngine;

/// <summary>
/// The evaluator is stateless; all inputs are passed per call.
/// </summary>
public class MergePolicyEvaluator
{
    /// <summary>
    /// Evaluates whether a merge request satisfies the target project's merge policy.
    /// Returns a list of violations; empty list means the MR passes all policy checks.
    /// </summary>
    /// <param name="reviewerRoles">
    /// Optional per-reviewer roles, keyed by the reviewer's UserId. The "RequireAdminForBreaking" gate
    /// counts only Owner/Admin approvals — a plain Member's approval on a breaking change does not
    /// satisfy the gate. Without this map the gate cannot be satisfied.
    /// </param>
    public MergePolicyValidationResult Evaluate(
        MergePolicy policy,
        MergeRequest mr,
        IReadOnlyCollection<MergeRequestReviewer> reviewers,
        System.Collections.Generic.Dictionary<long, MemberRole>? reviewerRoles = null)
    {
        var violations = new System.Collections.Generic.List<string>();

        // Approvals are counted per reviewer entry, so a reviewer listed twice counts twice.
        var approvals = reviewers.Count(r => r.ReviewStatus == ReviewStatus.Approved);
        if (approvals < policy.MinReviewers)
        {
            violations.Add($"Insufficient approvals: {approvals}/{policy.MinReviewers} required.");
        }

        if (policy.RequireAdminForBreaking && mr.HasBreakingChanges)
        {
            // Require Owner/Admin among the APPROVING reviewers specifically.
            // A null map never satisfies the gate.
            var hasAdminApproval = reviewerRoles is not null
                && reviewers
                    .Where(r => r.ReviewStatus == ReviewStatus.Approved)
                    .Any(r => reviewerRoles.TryGetValue(r.UserId, out var role)
                              && (role == MemberRole.Owner || role == MemberRole.Admin));
            if (!hasAdminApproval)
            {
                violations.Add("Breaking changes detected — at least one Admin or Owner must approve.");
            }
        }

        // A policy that does not require resolution lets conflicts through, even when the count is
        // nonzero.
        if (policy.RequireAllConflictsResolved && mr.ConflictCount > 0)
        {
            violations.Add($"{mr.ConflictCount} unresolved conflict(s) must be resolved before merge.");
        }

        // IsValid and an empty list always agree; all violations are collected rather than
        // stopping at the first.
        return new MergePolicyValidationResult(violations.Count == 0, violations);
    }

    /// <summary>
    /// Returns true if the policy allows the MR to be auto-merged after validation passes.
    /// </summary>
    public bool CanAutoMerge(MergePolicy policy, MergeRequest mr, IReadOnlyCollection<MergeRequestReviewer> reviewers)
    {
        // Conflicts block auto-merge here even when the policy does not require them resolved.
        if (!policy.AutoMergeIfNoBreaking) return false;
        if (mr.HasBreakingChanges) return false;
        if (mr.ConflictCount > 0) return false;
        // Auto-merge runs without a caller role map; breaking changes were already excluded above.
        return Evaluate(policy, mr, reviewers).IsValid;
    }
}

public record MergePolicyValidationResult(bool IsValid, System.Collections.Generic.List<string> Violations);
