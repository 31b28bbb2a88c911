using System.Text.Json;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.Billing.Domain.Enums;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of BranchTools through the program hosted in the test, since branching is behind the
/// Pro plan: every test puts the organization on it first, makes its own spec and deletes it.
/// </summary>
[Collection(ProgramHost.Collection)]
public class BranchToolsTests(ProgramHost host)
{
    /// <summary>
    /// Failures also print the host's log, where the program's own errors appear.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }

    private async Task<string> Refused(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    private static string Id(JsonElement json, string name = "id") => json.GetProperty(name).GetString()!;

    /// <summary>Runs <paramref name="body"/> on a new spec, its draft version and one endpoint, then deletes the spec.</summary>
    private async Task WithSpec(Func<string, string, string, Task> body)
    {
        // Branching needs Pro, and earlier tests may have left the organization on Free.
        host.PutOnPaidPlan(PlanTier.Pro);
        // create_spec answers with "specId".
        var specId = Id(await Ok("create_spec", new() { ["name"] = "Branches " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }), "specId");
        try
        {
            var versionId = Id((await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0]);
            var endpointId = Id(await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/orders", ["method"] = "get" }));
            await body(specId, versionId, endpointId);
        }
        finally
        {
            await host.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    /// <summary>
    /// The new branch copies the version's endpoints.
    /// </summary>
    private async Task<string> NewBranch(string specId, string versionId, string name) =>
        Id(await Ok("manage_branch", new() { ["specId"] = specId, ["action"] = "create", ["versionId"] = versionId, ["name"] = name }));

    /// <summary>The branch's copy of the version's one endpoint (no tool lists a branch's entities).</summary>
    private async Task<string> Clone(string specId, string versionId, string branchId) =>
        (await host.Send(new GetEndpointsQuery(host.OrganizationId, Guid.Parse(host.ProjectId), Guid.Parse(specId), Guid.Parse(versionId), host.UserId, Guid.Parse(branchId))))
        .Items.Single().Id.ToString();

    private async Task SetSummary(string specId, string versionId, string endpointId, string summary)
    {
        // The update must carry the row version just read. Path and method are repeated because
        // update_endpoint takes them every time.
        var rowVersion = (await Ok("get_endpoint", new() { ["specId"] = specId, ["endpointId"] = endpointId })).GetProperty("rowVersion").GetString();
        await Ok("update_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["endpointId"] = endpointId, ["path"] = "/orders", ["method"] = "get", ["rowVersion"] = rowVersion, ["summary"] = summary });
    }

    private async Task<string?> Summary(string specId, string endpointId) =>
        (await Ok("get_endpoint", new() { ["specId"] = specId, ["endpointId"] = endpointId })).GetProperty("summary").GetString();

    [Fact]
    public async Task Manage_branch_is_refused_on_the_Free_plan_and_creates_lists_reads_merges_and_closes_on_Pro() => await WithSpec(async (specId, versionId, endpointId) =>
    {
        // On Free the branch tool is refused before doing anything. The test then goes back to
        // Pro.
        host.PutOnPaidPlan(PlanTier.Free);
        Assert.Contains("FEATURE_NOT_AVAILABLE", await Refused("manage_branch", new() { ["specId"] = specId, ["action"] = "create", ["versionId"] = versionId, ["name"] = "feature" }));
        host.PutOnPaidPlan(PlanTier.Pro);

        var branchId = await NewBranch(specId, versionId, "feature");
        // " feature " collides with "feature", so names are compared without surrounding spaces.
        Assert.Contains("BRANCH_NAME_DUPLICATE", await Refused("manage_branch", new() { ["specId"] = specId, ["action"] = "create", ["versionId"] = versionId, ["name"] = " feature " }));
        // A second branch is made to be closed, so the list at the end shows one closed and one
        // merged branch.
        var doomed = await NewBranch(specId, versionId, "doomed");
        await SetSummary(specId, versionId, await Clone(specId, versionId, branchId), "On the branch");

        var got = await Ok("get_branch", new() { ["specId"] = specId, ["branchId"] = branchId, ["includeDiff"] = true });
        Assert.Equal(1, got.GetProperty("branch").GetProperty("endpointsOnBranch").GetInt32());
        Assert.Equal(1, got.GetProperty("diff").GetProperty("summary").GetProperty("endpointsModified").GetInt32());
        // Main is untouched until the merge.
        Assert.Null(await Summary(specId, endpointId));

        await Ok("manage_branch", new() { ["specId"] = specId, ["action"] = "merge", ["branchId"] = branchId });
        Assert.Equal("On the branch", await Summary(specId, endpointId));
        await Ok("manage_branch", new() { ["specId"] = specId, ["action"] = "close", ["branchId"] = doomed });
        // Once merged, the branch is no longer active.
        Assert.Contains("BRANCH_NOT_ACTIVE", await Refused("manage_branch", new() { ["specId"] = specId, ["action"] = "merge", ["branchId"] = branchId }));

        var branches = (await Ok("list_branches", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("branches");
        // Sorted so the check does not depend on the list's order.
        Assert.Equal(["closed", "merged"], branches.EnumerateArray().Select(b => b.GetProperty("status").GetString()).Order());
    });

    [Fact]
    public async Task Update_merge_policy_carries_over_what_is_not_given() => await WithSpec(async (specId, _, _) =>
    {
        var policy = (await Ok("get_merge_policy", new() { ["specId"] = specId })).GetProperty("policy");
        // Before any update, the policy is the default, with one reviewer.
        Assert.True(policy.GetProperty("isDefault").GetBoolean());
        Assert.Equal(1, policy.GetProperty("minReviewers").GetInt32());

        await Ok("update_merge_policy", new() { ["specId"] = specId, ["minReviewers"] = 2, ["requireAdminForBreaking"] = false });
        await Ok("update_merge_policy", new() { ["specId"] = specId, ["autoMergeIfNoBreaking"] = true });
        policy = (await Ok("get_merge_policy", new() { ["specId"] = specId })).GetProperty("policy");
        // The second update gave only autoMergeIfNoBreaking. minReviewers 2 and
        // requireAdminForBreaking false carry over from the first, and requireAllConflictsResolved
        // keeps its default true. A saved policy is no longer the default.
        Assert.Equal((2, false, true, true, false), (policy.GetProperty("minReviewers").GetInt32(), policy.GetProperty("requireAdminForBreaking").GetBoolean(),
            policy.GetProperty("autoMergeIfNoBreaking").GetBoolean(), policy.GetProperty("requireAllConflictsResolved").GetBoolean(), policy.GetProperty("isDefault").GetBoolean()));
    });

    [Fact]
    public async Task A_branch_in_conflict_with_main_is_rebased_put_up_reviewed_under_the_merge_policy_and_merged() => await WithSpec(async (specId, versionId, endpointId) =>
    {
        var branchId = await NewBranch(specId, versionId, "feature");
        var cloneId = await Clone(specId, versionId, branchId);
        // Main and the branch's copy both change the summary after the branch was made, which
        // yields an editVsEdit conflict.
        await SetSummary(specId, versionId, endpointId, "On main");
        await SetSummary(specId, versionId, cloneId, "On the branch");

        // Both sides edited the endpoint: the rebase preview names the conflict, and a rebase needs its resolution.
        var preview = (await Ok("get_branch", new() { ["specId"] = specId, ["branchId"] = branchId, ["includeRebasePreview"] = true })).GetProperty("rebasePreview");
        Assert.Equal((1, cloneId, "editVsEdit"), (preview.GetProperty("conflictCount").GetInt32(), Id(preview.GetProperty("conflicts")[0], "cloneId"), preview.GetProperty("conflicts")[0].GetProperty("conflictKind").GetString()));
        // Without resolutions the rebase is refused.
        await Refused("manage_branch", new() { ["specId"] = specId, ["action"] = "rebase", ["branchId"] = branchId });
        // Stored resolutions name main's endpoint, while the rebase's own list is "cloneId=kind".
        await Ok("manage_branch", new() { ["specId"] = specId, ["action"] = "resolve_conflicts", ["branchId"] = branchId,
            ["resolutionsJson"] = $$"""[{"entityPublicId":"{{endpointId}}","entityType":"endpoint","field":"summary","resolutionType":"keepBranch"}]""" });
        await Ok("manage_branch", new() { ["specId"] = specId, ["action"] = "rebase", ["branchId"] = branchId, ["resolutions"] = cloneId + "=keepBranch" });
        var rebased = (await Ok("get_branch", new() { ["specId"] = specId, ["branchId"] = branchId, ["includeRebasePreview"] = true })).GetProperty("rebasePreview");
        // After the rebase the branch is neither behind nor in conflict.
        Assert.Equal((0, 0), (rebased.GetProperty("behindCount").GetInt32(), rebased.GetProperty("conflictCount").GetInt32()));

        // The merge request, one open per branch; two approvals required, and the one reviewer gives one.
        await Ok("update_merge_policy", new() { ["specId"] = specId, ["minReviewers"] = 2 });
        // The same arguments are sent twice; the second create must meet the open request. The
        // reviewer is the host user.
        var mergeRequest = new Dictionary<string, object?> { ["specId"] = specId, ["action"] = "create", ["branchId"] = branchId, ["title"] = "Feature", ["reviewerUserIds"] = host.UserId.ToString() };
        var mergeRequestId = Id(await Ok("manage_merge_request", mergeRequest));
        Assert.Contains("MR_ALREADY_EXISTS", await Refused("manage_merge_request", mergeRequest));
        var review = new Dictionary<string, object?> { ["specId"] = specId, ["mergeRequestId"] = mergeRequestId };
        // new(review) copies the base arguments, so review itself never gains an action.
        await Ok("review_merge_request", new(review) { ["action"] = "comment", ["comment"] = "Looks right", ["entityType"] = "endpoint", ["entityId"] = endpointId, ["field"] = "summary" });
        await Ok("review_merge_request", new(review) { ["action"] = "approve" });
        // One approval is short of the two the policy asks for.
        Assert.Contains("MR_NOT_APPROVED", await Refused("merge_merge_request", review));

        await Ok("update_merge_policy", new() { ["specId"] = specId, ["minReviewers"] = 1 });
        await Ok("review_merge_request", new(review) { ["action"] = "approve", ["comment"] = "Ship it" });
        var listed = (await Ok("list_merge_requests", new() { ["specId"] = specId })).GetProperty("mergeRequests")[0];
        // A second approval by the same reviewer still counts once.
        Assert.Equal(("approved", 1), (listed.GetProperty("mrStatus").GetString(), listed.GetProperty("approvedCount").GetInt32()));
        await Ok("merge_merge_request", review);

        // keepBranch carried the branch's summary through the merge.
        Assert.Equal("On the branch", await Summary(specId, endpointId));
        var merged = await Ok("get_merge_request", new(review) { ["includeAuditTrail"] = true });
        Assert.Equal("merged", merged.GetProperty("mergeRequest").GetProperty("status").GetString());
        Assert.Equal("Looks right", merged.GetProperty("mergeRequest").GetProperty("comments")[0].GetProperty("content").GetString());
        Assert.Contains(mergeRequestId, merged.GetProperty("auditTrail").GetString());
        // branches[0] is the one branch this test made.
        Assert.Equal("merged", (await Ok("list_branches", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("branches")[0].GetProperty("status").GetString());
    });

    [Fact]
    public async Task A_rebase_that_takes_a_folder_renamed_on_main_keeps_the_branch_endpoint_in_that_folder() => await WithSpec(async (specId, versionId, endpointId) =>
    {
        // The endpoint sits in the folder before the branch is made, so its copy starts in that
        // folder too.
        var folderId = Id(await Ok("create_folder", new() { ["specId"] = specId, ["versionId"] = versionId, ["name"] = "Orders" }));
        await Ok("move_endpoint_to_folder", new() { ["specId"] = specId, ["endpointId"] = endpointId, ["folderId"] = folderId });
        var branchId = await NewBranch(specId, versionId, "feature");
        var rowVersion = (await Ok("list_folders", new() { ["specId"] = specId, ["versionId"] = versionId, ["folderId"] = folderId })).GetProperty("folder").GetProperty("rowVersion").GetString();
        await Ok("update_folder", new() { ["specId"] = specId, ["versionId"] = versionId, ["folderId"] = folderId, ["rowVersion"] = rowVersion, ["name"] = "Purchases" });

        // The rebase takes main's rename, and the copy must still have a folder afterwards.
        await Ok("manage_branch", new() { ["specId"] = specId, ["action"] = "rebase", ["branchId"] = branchId });
        var clone = (await host.Send(new GetEndpointsQuery(host.OrganizationId, Guid.Parse(host.ProjectId), Guid.Parse(specId), Guid.Parse(versionId), host.UserId, Guid.Parse(branchId)))).Items.Single();
        Assert.NotNull(clone.FolderId);
    });

    [Fact]
    public async Task Manage_merge_request_closes_and_a_closed_request_takes_no_review() => await WithSpec(async (specId, versionId, _) =>
    {
        var branchId = await NewBranch(specId, versionId, "feature");
        // A merge request without reviewers is refused, and the error names reviewerUserIds.
        Assert.Contains("reviewerUserIds", await Refused("manage_merge_request", new() { ["specId"] = specId, ["action"] = "create", ["branchId"] = branchId, ["title"] = "Feature" }));
        var mergeRequestId = Id(await Ok("manage_merge_request", new() { ["specId"] = specId, ["action"] = "create", ["branchId"] = branchId, ["title"] = "Feature", ["reviewerUserIds"] = host.UserId.ToString() }));
        await Ok("review_merge_request", new() { ["specId"] = specId, ["mergeRequestId"] = mergeRequestId, ["action"] = "request_changes", ["comment"] = "Not yet" });
        Assert.Equal("changesRequested", (await Ok("get_merge_request", new() { ["specId"] = specId, ["mergeRequestId"] = mergeRequestId }))
            .GetProperty("mergeRequest").GetProperty("reviewers")[0].GetProperty("reviewStatus").GetString());
        await Ok("manage_merge_request", new() { ["specId"] = specId, ["action"] = "close", ["mergeRequestId"] = mergeRequestId });
        // Once closed, the request takes no further review.
        Assert.Contains("MR_NOT_REVIEWABLE", await Refused("review_merge_request", new() { ["specId"] = specId, ["mergeRequestId"] = mergeRequestId, ["action"] = "approve" }));
        Assert.Equal("closed", (await Ok("list_merge_requests", new() { ["specId"] = specId })).GetProperty("mergeRequests")[0].GetProperty("mrStatus").GetString());
    });
}
