using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateDocSettings;
using Qualetro.Modules.ApiDesign.Application.Queries.GetAuthenticatedDocumentationBySlug;
using Qualetro.Modules.ApiDesign.Application.Queries.GetAuthenticatedVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangesByCategory;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangeTrends;
using Qualetro.Modules.ApiDesign.Application.Queries.GetContributorAnalytics;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentation;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentationBySlug;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrganizationApis;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSpecQualityAggregate;
using Qualetro.Modules.ApiDesign.Application.Queries.GetPublicApis;
using Qualetro.Modules.ApiDesign.Application.Queries.GetPublicVersions;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Xunit;
using static Qualetro.Tests.VersionSchedulersTests;

namespace Qualetro.Tests;

/// <summary>
/// ApiDesign's requests about versions and publishing that no tool sends, through the program's
/// mediator, on a spec published by the tools (1.0.0 public, then 2.0.0 without its parameter).
/// </summary>
[Collection(ProgramHost.Collection)]
public class VersionRequestsTests(ProgramHost host)
{
    [Fact]
    public async Task The_published_versions_and_their_documentation_are_read_by_slug_and_by_id_and_a_version_is_promoted_by_the_system() =>
        await WithSpec(host, async (specId, v1) =>
    {
        var (project, spec, version) = (Guid.Parse(host.ProjectId), Guid.Parse(specId), Guid.Parse(v1));
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1, ["publishTarget"] = "public" });
        var slug = "jobs-" + Guid.NewGuid().ToString("N")[..8];
        var rowVersion = Convert.FromBase64String((await Ok(host, "get_spec", new() { ["specId"] = specId })).GetProperty("rowVersion").GetString()!);
        await host.Send(new UpdateDocSettingsCommand(host.OrganizationId, project, spec, null, null, null, null, DocAccessLevel.Public, slug, rowVersion));

        Assert.Equal("1.0.0", Assert.Single((await host.Send(new GetPublicVersionsQuery(slug))).Versions).VersionNumber);
        Assert.Equal("1.0.0", Assert.Single((await host.Send(new GetAuthenticatedVersionsQuery(host.OrganizationId, slug))).Versions).VersionNumber);
        Assert.Contains((await host.Send(new GetPublicApisQuery(0, 100))).Items, a => a.Slug == slug);
        Assert.Contains("/users", (await host.Send(new GetDocumentationQuery(project, spec, version))).OpenApiJson);
        Assert.Contains("/users", (await host.Send(new GetPublicDocumentationQuery(project, spec, version))).OpenApiJson);
        Assert.Equal(v1, (await host.Send(new GetDocumentationBySlugQuery(slug, "1.0.0"))).VersionId.ToString());
        Assert.Equal(v1, (await host.Send(new GetAuthenticatedDocumentationBySlugQuery(host.OrganizationId, slug, "1.0.0"))).VersionId.ToString());
        await Assert.ThrowsAnyAsync<Exception>(() => host.Send(new GetPublicVersionsQuery("no-such-" + slug)));

        var env = (await Ok(host, "create_environment", new() { ["name"] = "System pin " + slug, ["type"] = "custom" })).GetProperty("id").GetString()!;
        try
        {
            var promoted = await host.Send(new PromoteSpecVersionSystemCommand(host.OrganizationId, project, spec, version, Guid.Parse(env), PinSource.Cli, host.UserId));
            Assert.Equal("1.0.0", promoted.VersionNumber);
            var pin = (await Ok(host, "get_environment_pins", new() { ["specId"] = specId })).GetProperty("pins")[0];
            Assert.Equal(("1.0.0", "cli"), (pin.GetProperty("versionNumber").GetString(), pin.GetProperty("source").GetString()!.ToLowerInvariant()));
        }
        finally { await host.Call("delete_environment", new() { ["environmentId"] = env }); }
    }, VersionToolsTests.Users.Replace("title: Versioned", "title: Jobs"));

    [Fact]
    public async Task A_member_lists_the_internal_versions_whose_documentation_it_can_read_and_not_an_export_only_one() =>
        await WithSpec(host, async (specId, v1) =>
    {
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1, ["publishTarget"] = "internal" });
        var v2 = (await Ok(host, "create_version", new() { ["specId"] = specId, ["versionNumber"] = "2.0.0" })).GetProperty("id").GetString()!;
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v2, ["publishTarget"] = "exportOnly" });
        var slug = "members-" + Guid.NewGuid().ToString("N")[..8];
        var rowVersion = Convert.FromBase64String((await Ok(host, "get_spec", new() { ["specId"] = specId })).GetProperty("rowVersion").GetString()!);
        await host.Send(new UpdateDocSettingsCommand(host.OrganizationId, Guid.Parse(host.ProjectId), Guid.Parse(specId), null, null, null, null, DocAccessLevel.Public, slug, rowVersion));

        Assert.Equal(v1, (await host.Send(new GetAuthenticatedDocumentationBySlugQuery(host.OrganizationId, slug, "1.0.0"))).VersionId.ToString());
        Assert.Equal("1.0.0", Assert.Single((await host.Send(new GetAuthenticatedVersionsQuery(host.OrganizationId, slug))).Versions).VersionNumber);
        Assert.Equal("1.0.0", (await host.Send(new GetOrganizationApisQuery(host.OrganizationId, Take: 1000))).Items.Single(a => a.SpecId == Guid.Parse(specId)).LatestVersion);
    }, VersionToolsTests.Users.Replace("title: Versioned", "title: Jobs"));

    [Fact]
    public async Task The_usage_of_a_version_in_its_sunset_phase_is_read_from_its_live_plan_not_from_an_earlier_rejected_one() =>
        await WithSpec(host, async (specId, v1) =>
    {
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1 });
        async Task<string> Plan() => (await Ok(host, "manage_deprecation_plan", new()
        {
            ["specId"] = specId, ["action"] = "create", ["entityType"] = "specVersion", ["entityId"] = v1,
            ["sunsetAt"] = DateTime.UtcNow.Date.AddDays(40).ToString("yyyy-MM-ddT00:00:00Z"), ["migrationGuide"] = "Move to 2.0.0",
        })).GetProperty("id").GetString()!;
        await Ok(host, "update_deprecation_policy", new() { ["minGracePeriodDays"] = 30, ["requireSuccessorLink"] = false, ["requireApproval"] = true });
        await Ok(host, "review_deprecation_plan", new() { ["specId"] = specId, ["planId"] = await Plan(), ["action"] = "reject", ["comment"] = "Not yet" });
        await Ok(host, "update_deprecation_policy", new() { ["requireApproval"] = false });
        var live = Guid.Parse(await Plan());
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();
            var plan = await db.DeprecationPlans.IgnoreQueryFilters().SingleAsync(p => p.PublicId == live);
            plan.AdvanceToGracePeriod();
            plan.AdvanceToSunsetPhase();
            db.Add(DeprecationUsageLog.Create(plan.Id, DateOnly.FromDateTime(DateTime.UtcNow), 5, 2, null, host.OrganizationId));
            await db.SaveChangesAsync();
        }

        Assert.Equal(5, (await host.Send(new GetDeprecationUsageQuery(Guid.Parse(host.ProjectId), Guid.Parse(specId), Guid.Parse(v1), "specVersion"))).TotalRequests);
    });

    [Fact]
    public async Task The_organization_analytics_read_the_governance_snapshots_the_audit_trail_and_the_specs_quality() =>
        await WithSpec(host, async (specId, v1) =>
    {
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1 });

        Assert.True((await host.Send(new GetBreakingChangeTrendsQuery(host.OrganizationId))).DataPoints.Count >= 30);
        var byCategory = await host.Send(new GetBreakingChangesByCategoryQuery(host.OrganizationId));
        Assert.Equal(byCategory.TotalBreakingChanges, byCategory.Categories.Sum(c => c.Count));
        Assert.Contains((await host.Send(new GetContributorAnalyticsQuery(host.OrganizationId))).Contributors, c => c.ChangeCount > 0 && c.SpecsContributed >= 1);
        Assert.True((await host.Send(new GetOrgSpecQualityAggregateQuery(host.OrganizationId))).TotalSpecs >= 1);
    }, VersionToolsTests.Users.Replace("title: Versioned", "title: Jobs"));
}
