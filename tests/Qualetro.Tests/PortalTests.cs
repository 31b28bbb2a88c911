using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Documentation.Application.Commands.SetCustomDomain;
using Qualetro.Modules.Documentation.Application.Commands.SubmitPageFeedback;
using Qualetro.Modules.Documentation.Application.Commands.TrackPageView;
using Qualetro.Modules.Documentation.Application.Commands.TrackSearchQuery;
using Qualetro.Modules.Documentation.Application.Queries.GetDraftThemeCss;
using Qualetro.Modules.Documentation.Application.Queries.GetMcpResources;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalByDomain;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentOrgRead;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;
using Qualetro.Modules.Identity.Application.Commands.AddTeamMember;
using Qualetro.Modules.Identity.Application.Commands.AssignCustomRole;
using Qualetro.Modules.Identity.Application.Commands.AssignProjectToTeam;
using Qualetro.Modules.Identity.Application.Commands.CompleteSignup;
using Qualetro.Modules.Identity.Application.Commands.CreateApiKey;
using Qualetro.Modules.Identity.Application.Commands.CreateCustomRole;
using Qualetro.Modules.Identity.Application.Commands.CreateTeam;
using Qualetro.Modules.Identity.Application.Commands.DeleteCustomRole;
using Qualetro.Modules.Identity.Application.Commands.DeleteTeam;
using Qualetro.Modules.Identity.Application.Commands.RemoveMember;
using Qualetro.Modules.Projects.Application.Commands.CreateProject;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Events;
using Qualetro.Shared.Text;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The documentation portal of the host project on the in-process program, on a paid plan set by
/// the test: settings, a build through 008's renderer, upload and deployment (the Astro renderer
/// stand-in, Azurite), custom domains against the DNS stand-in, analytics, and the portal's
/// requests that no tool sends, through the program's mediator.
/// </summary>
[Collection(ProgramHost.Collection)]
public class PortalTests(ProgramHost host)
{
    private readonly HostDocs _docs = new(host);

    /// <summary>The published version of the host documentation, with its portal enabled, on the Pro plan.</summary>
    private async Task<(string DocId, string VersionId)> EnabledPortal()
    {
        host.PutOnPaidPlan(PlanTier.Pro);
        var (docId, versionId) = await _docs.Published();
        await _docs.Ok("manage_portal", new() { ["documentationId"] = docId, ["action"] = "update_settings", ["values"] = """{"portalEnabled":true,"enableSearch":true,"enableFeedback":true}""" });
        return (docId, versionId);
    }

    private async Task<JsonElement> Until(string tool, Dictionary<string, object?> args, params string[] finalStatuses)
    {
        for (var i = 0; ; i++)
        {
            var json = await _docs.Ok(tool, args);
            var status = json.GetProperty("status").ToString();
            if (finalStatuses.Contains(status, StringComparer.OrdinalIgnoreCase) || i == 300) return json;
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task Portal_settings_appearance_branding_and_subdomain_are_changed_and_read_back()
    {
        var (docId, _) = await EnabledPortal();
        var portal = new Dictionary<string, object?> { ["documentationId"] = docId };
        var subdomain = "host-docs-" + Guid.NewGuid().ToString("N")[..6];
        await _docs.Ok("manage_portal", new(portal) { ["action"] = "update_settings", ["values"] = """{"siteTitle":"Host API Docs"}""" });
        await _docs.Ok("manage_portal", new(portal) { ["action"] = "update_appearance", ["values"] = """{"primaryColor":"#112233"}""" });
        await _docs.Ok("manage_portal", new(portal) { ["action"] = "update_branding", ["values"] = """{"accentColor":"#445566","footerText":"Made here"}""" });
        await _docs.Ok("manage_portal", new(portal) { ["action"] = "set_subdomain", ["subdomain"] = subdomain });

        var read = await _docs.Ok("get_portal_settings", new(portal) { ["section"] = "all" });
        var (settings, appearance) = (read.GetProperty("settings"), read.GetProperty("appearance"));
        Assert.Equal(("Host API Docs", subdomain, true), (settings.GetProperty("siteTitle").GetString(), settings.GetProperty("portalSubdomain").GetString(), settings.GetProperty("enableSearch").GetBoolean()));
        Assert.Equal(("#112233", "#445566"), (appearance.GetProperty("primaryColor").GetString(), appearance.GetProperty("accentColor").GetString()));
        Assert.Contains("unknown", await _docs.Error("manage_portal", new(portal) { ["action"] = "update_settings", ["values"] = """{"colour":"red"}""" }), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Branding_removed_on_a_paid_plan_comes_back_when_the_subscription_drops_to_Free()
    {
        var (docId, _) = await EnabledPortal();
        await _docs.Ok("manage_portal", new() { ["documentationId"] = docId, ["action"] = "update_settings", ["values"] = """{"hideQualetroBranding":true}""" });
        Assert.True((await _docs.Ok("get_portal_settings", new() { ["documentationId"] = docId })).GetProperty("settings").GetProperty("hideQualetroBranding").GetBoolean());
        await host.Publish(new SubscriptionChangedEvent { OrganizationId = host.OrganizationId, NewPlanTier = "Free", OldPlanTier = "Pro", Status = "active" });
        var settings = (await _docs.Ok("get_portal_settings", new() { ["documentationId"] = docId })).GetProperty("settings");
        Assert.False(settings.GetProperty("hideQualetroBranding").GetBoolean());
    }

    [Fact]
    public async Task A_portal_build_renders_the_published_version_uploads_and_deploys_it_and_a_draft_gets_a_preview()
    {
        var (docId, versionId) = await EnabledPortal();
        var portal = new Dictionary<string, object?> { ["documentationId"] = docId };
        var draftId = (await _docs.Ok("manage_doc_version", new(portal) { ["action"] = "create" })).GetProperty("id").GetString()!;
        try
        {
            Assert.Contains("published", await _docs.Error("trigger_portal_build", new(portal) { ["versionId"] = draftId }));
            var build = await Build(portal, versionId);
            Assert.True(build.GetProperty("pageCount").GetInt32() >= 1, build.ToString());
            Assert.Contains((await _docs.Ok("list_portal_builds", portal)).GetProperty("items").EnumerateArray(), b => b.GetProperty("id").ToString() == build.GetProperty("id").ToString());
            var deployment = (await _docs.Ok("get_portal_deployments", portal)).GetProperty("items").EnumerateArray()
                .Single(d => d.GetProperty("versionPublicId").GetString() == versionId);
            Assert.True(deployment.GetProperty("isDefault").GetBoolean(), deployment.ToString());

            await _docs.Ok("create_doc_page", new(portal) { ["versionId"] = draftId, ["title"] = "Draft Page", ["content"] = "Not yet public." });
            var preview = await _docs.Ok("manage_portal", new(portal) { ["action"] = "preview", ["versionId"] = draftId });
            var ready = await Until("get_portal_preview", new(portal) { ["previewId"] = preview.GetProperty("previewId").ToString() }, "ready", "failed");
            Assert.True(ready.GetProperty("previewUrl").GetString() is { Length: > 0 }, ready + host.Log);
        }
        finally { await host.Call("manage_doc_version", new(portal) { ["action"] = "delete", ["versionId"] = draftId }); }
    }

    /// <summary>A build of the version, after any build still running (another test's plan change may start one), run to its end.</summary>
    private async Task<JsonElement> Build(Dictionary<string, object?> portal, string versionId)
    {
        foreach (var running in (await _docs.Ok("list_portal_builds", portal)).GetProperty("items").EnumerateArray())
            await Until("get_portal_build", new(portal) { ["buildId"] = running.GetProperty("id").ToString() }, "success", "failed");
        var queued = await _docs.Ok("trigger_portal_build", new(portal) { ["versionId"] = versionId });
        var build = await Until("get_portal_build", new(portal) { ["buildId"] = queued.GetProperty("buildId").ToString() }, "success", "failed");
        Assert.True(build.GetProperty("status").ToString() == "success", build + host.Log);
        return build;
    }

    private async Task<IEnumerable<string?>> Deployed(Dictionary<string, object?> portal) =>
        (await _docs.Ok("get_portal_deployments", portal)).GetProperty("items").EnumerateArray().Select(d => d.GetProperty("versionPublicId").GetString());

    [Fact]
    public async Task A_deployed_version_is_made_default_hidden_undeployed_and_the_portal_unpublished()
    {
        var (docId, versionId) = await EnabledPortal();
        var portal = new Dictionary<string, object?> { ["documentationId"] = docId };
        var version = new Dictionary<string, object?>(portal) { ["versionId"] = versionId };
        await Build(portal, versionId);
        await _docs.Ok("manage_portal", new(version) { ["action"] = "set_default_version" });
        await _docs.Ok("manage_portal", new(version) { ["action"] = "set_version_visibility", ["visibility"] = "internal" });
        Assert.DoesNotContain(versionId, await Deployed(portal));
        Assert.Contains("not deployed", await _docs.Error("manage_portal", new(version) { ["action"] = "undeploy_version" }));
        await _docs.Ok("manage_portal", new(version) { ["action"] = "set_version_visibility", ["visibility"] = "public" });

        await Build(portal, versionId);
        await _docs.Ok("manage_portal", new(version) { ["action"] = "undeploy_version" });
        Assert.DoesNotContain(versionId, await Deployed(portal));
        await Build(portal, versionId);
        await _docs.Ok("manage_portal", new(portal) { ["action"] = "unpublish" });
        Assert.Empty(await Deployed(portal));
        Assert.False((await _docs.Ok("get_portal_settings", portal)).GetProperty("settings").GetProperty("portalEnabled").GetBoolean());
        Assert.Contains("already disabled", await _docs.Error("manage_portal", new(portal) { ["action"] = "unpublish" }));
    }

    [Fact]
    public async Task Custom_domains_are_refused_on_the_Free_plan()
    {
        var (docId, _) = await EnabledPortal();
        host.PutOnPaidPlan(PlanTier.Free);
        Assert.Contains("limit", await _docs.Error("manage_custom_domain", new() { ["documentationId"] = docId, ["action"] = "set", ["domain"] = "docs.free.example" }), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task A_project_editor_with_the_portal_permission_cannot_set_a_custom_domain()
    {
        var (docId, _) = await EnabledPortal();
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var (org, suffix) = (Guid.Parse(host.OrganizationPublicId), Guid.NewGuid().ToString("N")[..8]);
        var role = await host.Send(new CreateCustomRoleCommand(host.OrganizationId, "Portal " + suffix, null, null, [Permissions.DocsManagePortal], host.UserId));
        var team = await host.Send(new CreateTeamCommand(org, "Editors " + suffix, null, host.UserId));
        var (member, principal) = await Identity.JoinAsync(host);
        await host.Send(new AssignCustomRoleCommand(member.Id, role.Id, host.OrganizationId, host.UserId));
        await host.Send(new AddTeamMemberCommand(org, team.Id, member.UserId, host.UserId));
        await host.Send(new AssignProjectToTeamCommand(org, team.Id, Guid.Parse(host.ProjectId), TeamProjectRole.Editor, host.UserId));
        var (owner, memberUserId) = (host.Principal, await Identity.UserIdOf(host, member.Email));
        try
        {
            host.Principal = principal;
            await Identity.Refused("PROJECT_ACCESS_DENIED", () => host.Send(new SetCustomDomainCommand(
                Guid.Parse(host.ProjectId), Guid.Parse(docId), $"docs-{suffix}.example", memberUserId)));
        }
        finally
        {
            host.Principal = owner;
            await host.Send(new RemoveMemberCommand(org, member.Id, host.UserId));
            await host.Send(new DeleteTeamCommand(org, team.Id, host.UserId));
            await host.Send(new DeleteCustomRoleCommand(role.Id, host.OrganizationId, host.UserId));
        }
    }

    [Fact]
    public async Task A_custom_domain_is_verified_by_its_DNS_records_provisioned_checked_and_removed()
    {
        var (docId, _) = await EnabledPortal();
        var domainArgs = new Dictionary<string, object?> { ["documentationId"] = docId };
        var domain = $"docs-{Guid.NewGuid():N}"[..20] + ".example";
        var set = await _docs.Ok("manage_custom_domain", new(domainArgs) { ["action"] = "set", ["domain"] = domain });
        var records = set.GetProperty("records");
        try
        {
            var failed = await _docs.Ok("manage_custom_domain", new(domainArgs) { ["action"] = "verify" });
            Assert.Equal("not_verified", failed.GetProperty("status").GetString());
            host.DnsServer.Set(domain, "CNAME", records.GetProperty("cname").GetString()!);
            host.DnsServer.Set(records.GetProperty("txtHost").GetString()!, "TXT", records.GetProperty("txtValue").GetString()!);
            var verified = await _docs.Ok("manage_custom_domain", new(domainArgs) { ["action"] = "verify" });
            Assert.Equal("verified", verified.GetProperty("status").GetString());
            Assert.Equal("provisioning", (await _docs.Ok("manage_custom_domain", new(domainArgs) { ["action"] = "provision_ssl" })).GetProperty("status").GetString());
            Assert.Equal("active", (await _docs.Ok("get_custom_domain_status", domainArgs)).GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);
            var health = await _docs.Ok("manage_custom_domain", new(domainArgs) { ["action"] = "check_health" });
            Assert.True(health.GetProperty("dnsValid").GetBoolean(), health.ToString());
            Assert.Equal(docId, (await host.Send(new GetPortalByDomainQuery(domain, "", null))).DocumentationPublicId.ToString());

            // The daily health check sees the CNAME gone.
            host.DnsServer.Set(domain, "CNAME");
            await RunJob<DomainHealthCheckJob>(job => job.ExecuteAsync(default));
            var status = await _docs.Ok("get_custom_domain_status", new(domainArgs) { ["includeHealth"] = true });
            Assert.False(status.GetProperty("health").GetProperty("dnsValid").GetBoolean(), status.ToString());
            await _docs.Ok("manage_custom_domain", new(domainArgs) { ["action"] = "remove" });
        }
        finally
        {
            host.DnsServer.Set(records.GetProperty("txtHost").GetString()!, "TXT");
            await host.Call("manage_custom_domain", new(domainArgs) { ["action"] = "remove" });
        }
        Assert.Equal("none", (await _docs.Ok("get_custom_domain_status", domainArgs)).GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task The_reaper_releases_a_claim_left_unverified_and_a_canceled_subscription_clears_the_domain()
    {
        var (docId, _) = await EnabledPortal();
        var doc = new Dictionary<string, object?> { ["documentationId"] = docId };
        async Task<string> Claim()
        {
            var domain = $"docs-{Guid.NewGuid():N}"[..20] + ".example";
            await _docs.Ok("manage_custom_domain", new(doc) { ["action"] = "set", ["domain"] = domain });
            Assert.Equal("pendingVerification", (await _docs.Ok("get_custom_domain_status", doc)).GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);
            return domain;
        }
        async Task AssertNone() => Assert.Equal("none", (await _docs.Ok("get_custom_domain_status", doc)).GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);

        var claimed = await Claim();
        await WithDb(db => db.Documentations.Where(d => d.CustomDomain == claimed)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.CustomDomainClaimedAt, DateTime.UtcNow.AddDays(-30))));
        await RunJob<CustomDomainReaperJob>(job => job.ExecuteAsync(default));
        await AssertNone();

        await Claim();
        await host.Publish(new SubscriptionCanceledEvent { OrganizationId = host.OrganizationId, PreviousPlanTier = "Pro", StripeSubscriptionId = "sub_test" });
        await AssertNone();
    }

    [Fact]
    public async Task Page_views_searches_and_feedback_show_in_analytics_and_old_views_are_pruned()
    {
        var (docId, versionId) = await EnabledPortal();
        var (pageId, _) = await _docs.PublishedPage(docId, versionId);
        var term = "webhooks-" + Guid.NewGuid().ToString("N")[..6];
        var comment = "Needs an example " + term;
        await host.Send(new TrackPageViewCommand(pageId, "203.0.113.5"));
        await host.Send(new TrackSearchQueryCommand(Guid.Parse(docId), term, 0));
        await host.Send(new SubmitPageFeedbackCommand(pageId, false, comment, "203.0.113.5"));

        var analytics = await _docs.Ok("get_portal_analytics", new() { ["documentationId"] = docId, ["includeFeedback"] = true });
        Assert.Contains(analytics.GetProperty("topPages").EnumerateArray(), p => p.GetProperty("pageId").ToString() == pageId);
        Assert.Contains(analytics.GetProperty("contentGaps").EnumerateArray(), t => t.GetProperty("term").GetString() == term);
        Assert.True(analytics.GetProperty("feedback").GetProperty("negativeCount").GetInt32() >= 1, analytics.ToString());
        var feedback = (await _docs.Ok("list_page_feedback", new() { ["documentationId"] = docId, ["isPositive"] = false })).GetProperty("items");
        Assert.Contains(feedback.EnumerateArray(), f => f.GetProperty("comment").GetString() == comment);
        await _docs.Error("list_page_feedback", new() { ["documentationId"] = docId, ["pageId"] = "not-a-guid" });

        var old = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-400));
        await WithDb(async db =>
        {
            var recent = await db.PortalPageViews.FirstAsync();
            db.PortalPageViews.Add(PortalPageView.Create(recent.DocPageId!.Value, recent.DocumentationId, old, recent.OrganizationId));
            return await db.SaveChangesAsync();
        });
        await RunJob<PortalAnalyticsRetentionJob>(job => job.ExecuteAsync(default));
        Assert.Equal((false, true), await WithDb(async db => (await db.PortalPageViews.AnyAsync(v => v.ViewDate == old), await db.PortalPageViews.AnyAsync())));
    }

    [Fact]
    public async Task Portal_content_reads_domain_lookup_theme_css_and_mcp_resources_through_the_mediator()
    {
        var (docId, versionId) = await EnabledPortal();
        var (_, slug) = await _docs.PublishedPage(docId, versionId);
        var (doc, project) = (Guid.Parse(docId), Guid.Parse(host.ProjectId));

        var content = await host.Send(new GetPortalContentReadQuery(doc));
        Assert.Contains(content.Pages, p => p.Slug == slug);
        Assert.Equal("published", content.VersionStatus, StringComparer.OrdinalIgnoreCase);
        Assert.Contains((await host.Send(new GetPortalContentOrgReadQuery(project, doc, Guid.Parse(versionId)))).Pages, p => p.Slug == slug);

        var subdomain = (await _docs.Ok("get_portal_settings", new() { ["documentationId"] = docId })).GetProperty("settings").GetProperty("portalSubdomain").GetString()!;
        Assert.Equal(doc, (await host.Send(new GetPortalByDomainQuery("", "", null, subdomain))).DocumentationPublicId);
        Assert.Null(await host.Send(new GetPortalByDomainQuery("", "", null, "no-such-portal")));

        var css = await host.Send(new GetDraftThemeCssQuery(project, doc, "default", "#abcdef", "#123456", "#ffffff", "Inter", "Fira Code", true, "threeColumn", "default"));
        Assert.Contains("#abcdef", css.Css, StringComparison.OrdinalIgnoreCase);

        var resources = await host.Send(new GetMcpResourcesQuery(doc));
        Assert.NotEmpty(resources.Resources);
    }

    [Fact]
    public async Task A_portal_is_found_by_its_organization_and_project_slug_when_another_organization_took_the_slug_first()
    {
        host.PutOnPaidPlan(PlanTier.Pro);
        var (owner, subject) = (host.Principal, "local|" + Guid.NewGuid().ToString("N"));
        var (email, name) = ($"other-{subject[6..18]}@example.com", "Shared " + subject[6..18]);
        try
        {
            host.Principal = Identity.Local(subject, email);
            var other = await host.Send(new CompleteSignupCommand(subject, email, "Other", null, true, "Other " + subject[6..18], null,
                SlugGenerator.Generate("Other " + subject[6..18], "organization")));
            var userId = await Identity.UserIdOf(host, email);
            host.Principal = (await DirectModeCaller.ResolveAsync(host.Services, (await host.Send(new CreateApiKeyCommand(other.Id, "Other", userId))).ApiKey)).Principal!;
            await host.Send(new CreateProjectCommand(long.Parse(host.Principal.FindFirstValue("organization_id")!), name, "", userId));
        }
        finally { host.Principal = owner; }

        await host.SetContext(null);
        var project = await _docs.Ok("create_project", new() { ["name"] = name });
        try
        {
            await host.SetContext(project.GetProperty("id").GetString());
            var docId = (await _docs.Ok("create_documentation")).GetProperty("id").GetString()!;
            await _docs.Ok("manage_portal", new() { ["documentationId"] = docId, ["action"] = "update_settings", ["values"] = """{"portalEnabled":true}""" });
            var orgSlug = (await _docs.Ok("list_organizations")).GetProperty("organizations")[0].GetProperty("slug").GetString()!;
            var found = await host.Send(new GetPortalByDomainQuery("", orgSlug, project.GetProperty("slug").GetString()));
            Assert.Equal(docId, found?.DocumentationPublicId.ToString());
        }
        finally
        {
            await host.SetContext(null);
            await host.Call("delete_project", new() { ["projectId"] = project.GetProperty("id").GetString() });
            await host.SetContext(host.ProjectId);
        }
    }

    private async Task RunJob<TJob>(Func<TJob, Task> run) where TJob : class
    {
        DirectModeCaller.SignIn(host.Services, host.Principal); // as the program's job workers run: for the caller's organization
        using var scope = host.Services.CreateScope();
        await run(ActivatorUtilities.GetServiceOrCreateInstance<TJob>(scope.ServiceProvider));
    }

    private async Task<T> WithDb<T>(Func<DocumentationDbContext, Task<T>> work)
    {
        DirectModeCaller.SignIn(host.Services, host.Principal);
        using var scope = host.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<DocumentationDbContext>());
    }
}
