using Qualetro.Modules.Identity.Application.Commands.RequestPasswordChange;
using Qualetro.Stubs.Auth0;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Identity.Application.Commands.CompleteOnboarding;
using Qualetro.Modules.Identity.Application.Commands.CompleteSignup;
using Qualetro.Modules.Identity.Application.Commands.CreateOrganizationDoc;
using Qualetro.Modules.Identity.Application.Commands.DeleteOrganization;
using Qualetro.Modules.Identity.Application.Commands.DeleteOrganizationDoc;
using Qualetro.Modules.Identity.Application.Commands.LeaveOrganization;
using Qualetro.Modules.Identity.Application.Commands.PublishOrganizationDoc;
using Qualetro.Modules.Identity.Application.Commands.ReorderOrganizationDocs;
using Qualetro.Modules.Identity.Application.Commands.RequestEmailVerification;
using Qualetro.Modules.Identity.Application.Commands.ResetDashboardPreferences;
using Qualetro.Modules.Identity.Application.Commands.SetOrgDefaultVersioningStrategy;
using Qualetro.Modules.Identity.Application.Commands.SetUsageType;
using Qualetro.Modules.Identity.Application.Commands.UnpublishOrganizationDoc;
using Qualetro.Modules.Identity.Application.Commands.UpdateDashboardPreferences;
using Qualetro.Modules.Identity.Application.Commands.UpdateOrganization;
using Qualetro.Modules.Identity.Application.Commands.UpdateOrganizationDoc;
using Qualetro.Modules.Identity.Application.Commands.UpdateUserProfile;
using Qualetro.Modules.Identity.Application.Commands.VerifyEmail;
using Qualetro.Modules.Identity.Application.Queries.GetCurrentUser;
using Qualetro.Modules.Identity.Application.Queries.GetDashboardPreferences;
using Qualetro.Modules.Identity.Application.Queries.GetMyOrganizations;
using Qualetro.Modules.Identity.Application.Queries.GetOrgDefaultVersioningStrategy;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocById;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocBySlug;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocs;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationMembers;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Text;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Identity's organization, profile, e-mail verification, dashboard preferences, org docs, and
/// leaving and deleting an organization, through the program's mediator.
/// </summary>
[Collection(ProgramHost.Collection)]
public class IdentityOrganizationTests(ProgramHost host)
{
    /// <summary>
    /// Commands here take either this public Guid or host.OrganizationId, as each command's
    /// signature requires.
    /// </summary>
    private Guid Org => Guid.Parse(host.OrganizationPublicId);

    [Fact]
    public async Task Organization_profile_usage_type_and_default_versioning_strategy_are_updated()
    {
        // A name of only whitespace counts as missing.
        await Identity.Refused("ORGANIZATION_NAME_REQUIRED", () => host.Send(new UpdateOrganizationCommand(Org, " ", null, host.UserId)));
        var renamed = await host.Send(new UpdateOrganizationCommand(Org, "Renamed Organization", "about us", host.UserId));
        Assert.Equal(("Renamed Organization", "about us"), (renamed.Name, renamed.Description));
        Assert.Contains(await host.Send(new GetMyOrganizationsQuery(host.UserId)), o => o.Name == "Renamed Organization");
        // The name goes back to "Test Organization" because IdentityAccessTests expects that name
        // on the invite it reads.
        await host.Send(new UpdateOrganizationCommand(Org, "Test Organization", null, host.UserId));

        Assert.Equal(UsageType.Personal, (await host.Send(new SetUsageTypeCommand(Org, UsageType.Personal, host.UserId))).UsageType);
        // The test leaves the usage type as Business afterwards.
        await host.Send(new SetUsageTypeCommand(Org, UsageType.Business, host.UserId));

        await host.Send(new SetOrgDefaultVersioningStrategyCommand(host.OrganizationId, """{"scheme":"semver"}""", host.UserId));
        // The strategy is stored as JSON text and returned exactly as written. Setting null clears
        // it.
        Assert.Equal("""{"scheme":"semver"}""", await host.Send(new GetOrgDefaultVersioningStrategyQuery(host.OrganizationId, host.UserId)));
        await host.Send(new SetOrgDefaultVersioningStrategyCommand(host.OrganizationId, null, host.UserId));
        Assert.Null(await host.Send(new GetOrgDefaultVersioningStrategyQuery(host.OrganizationId, host.UserId)));
    }

    [Fact]
    public async Task User_profile_onboarding_and_email_verification()
    {
        // Time zones must be known zone ids.
        await Identity.Refused("INVALID_TIME_ZONE", () => host.Send(new UpdateUserProfileCommand(host.UserId, "Owner", null, "Mars/Olympus")));
        var updated = await host.Send(new UpdateUserProfileCommand(host.UserId, "Owner Renamed", null, "Europe/Berlin"));
        Assert.Equal(("Owner Renamed", "Europe/Berlin"), (updated.Name, updated.PreferredTimeZone));
        await host.Send(new CompleteOnboardingCommand(host.UserId));
        var me = await host.Send(new GetCurrentUserQuery(host.UserId));
        Assert.Equal(("Owner Renamed", true), (me.Name, me.HasCompletedOnboarding));
        // An empty time zone clears it to null. The name returns to "Owner", which the
        // identity-tools test looks for.
        Assert.Null((await host.Send(new UpdateUserProfileCommand(host.UserId, "Owner", null, ""))).PreferredTimeZone);
        await host.Send(new RequestPasswordChangeCommand(host.UserId));
        // The local management stub records each password-change request, and the newest one is
        // the owner's address.
        Assert.Equal(me.Email, host.Services.GetRequiredService<LocalAuth0ManagementHandler>().PasswordChangeRequests.Last());
        // No user has id -1.
        await Identity.Refused("USER_NOT_FOUND", () => host.Send(new RequestPasswordChangeCommand(-1)));

        var subject = "local|" + Guid.NewGuid().ToString("N");
        var email = $"unverified-{subject[6..18]}@example.com";
        var owner = host.Principal;
        try
        {
            host.Principal = Identity.Local(subject, email);
            // Signing up with emailVerified false leaves EmailVerifiedAt null until a token is
            // used.
            var own = await host.Send(new CompleteSignupCommand(subject, email, "New", null, false, "Unverified " + subject[6..18], null,
                SlugGenerator.Generate("Unverified " + subject[6..18], "organization")));
            var userId = await Identity.UserIdOf(host, email);
            Assert.Null((await host.Send(new GetCurrentUserQuery(userId))).EmailVerifiedAt);
            await host.Send(new RequestEmailVerificationCommand(userId));
            string token;
            using (var scope = host.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();
                var tokens = await db.EmailVerificationTokens.Where(t => t.UserId == userId).ToListAsync();
                // Requesting verification leaves exactly one valid token for this user.
                Assert.Single(tokens, t => t.IsValid);
                (var row, token) = EmailVerificationToken.Create(userId);
                db.EmailVerificationTokens.Add(row);
                await db.SaveChangesAsync();
            }
            var verified = await host.Send(new VerifyEmailCommand(token));
            Assert.Equal((false, email, own.Id), (verified.AlreadyVerified, verified.UserEmail, verified.OrganizationPublicId));
            Assert.NotNull((await host.Send(new GetCurrentUserQuery(userId))).EmailVerifiedAt);
            // A token works once; using it again is refused.
            await Identity.Refused("INVALID_VERIFICATION_TOKEN", () => host.Send(new VerifyEmailCommand(token)));
            await host.Send(new DeleteOrganizationCommand(own.Id, own.Name, userId));
        }
        finally { host.Principal = owner; }
    }

    [Fact]
    public async Task Dashboard_preferences_are_kept_per_user_and_reset()
    {
        // The defaults are captured first so the reset can be compared against them.
        var defaults = await host.Send(new GetDashboardPreferencesQuery(host.UserId, host.OrganizationId));
        await Identity.Refused("INVALID_TIME_RANGE", () => host.Send(new UpdateDashboardPreferencesCommand(host.UserId, host.OrganizationId, DefaultTimeRange: "Last1000Days")));
        var project = Guid.Parse(host.ProjectId);
        await host.Send(new UpdateDashboardPreferencesCommand(host.UserId, host.OrganizationId, "Last30Days",
            WidgetSizes: new() { ["stats"] = "full" }, FavoriteProjectIds: [project]));
        var kept = await host.Send(new GetDashboardPreferencesQuery(host.UserId, host.OrganizationId));
        Assert.Equal(("Last30Days", "full", project), (kept.DefaultTimeRange, kept.WidgetSizes["stats"], kept.FavoriteProjectIds.Single()));
        var reset = await host.Send(new ResetDashboardPreferencesCommand(host.UserId, host.OrganizationId));
        Assert.Equal(defaults.DefaultTimeRange, reset.DefaultTimeRange);
        // A reset also clears the favourite projects.
        Assert.Empty((await host.Send(new GetDashboardPreferencesQuery(host.UserId, host.OrganizationId))).FavoriteProjectIds);
    }

    [Fact]
    public async Task Organization_docs_are_written_published_reordered_and_deleted()
    {
        // Doc types are a fixed set, and "Poetry" is not in it.
        await Identity.Refused("INVALID_DOC_TYPE", () => host.Send(new CreateOrganizationDocCommand(Org, "Poetry", "Odes", "text", "Public", host.UserId)));
        var first = await host.Send(new CreateOrganizationDocCommand(Org, "GettingStarted", "Getting started", "# Start", "Public", host.UserId));
        var second = await host.Send(new CreateOrganizationDocCommand(Org, "Authentication", "Signing in", "# Keys", "Private", host.UserId));
        var updated = await host.Send(new UpdateOrganizationDocCommand(Org, first.Id, "Getting started", "# Start here", "Public", host.UserId));
        Assert.Equal("# Start here", updated.Content);
        Assert.Equal("# Start here", (await host.Send(new GetOrganizationDocByIdQuery(Org, first.Id, host.UserId))).Content);

        await host.Send(new PublishOrganizationDocCommand(Org, first.Id, host.UserId));
        await host.Send(new PublishOrganizationDocCommand(Org, second.Id, host.UserId));
        // Single() assumes the owner belongs to exactly one organization.
        var slug = (await host.Send(new GetMyOrganizationsQuery(host.UserId))).Single().Slug;
        var published = await host.Send(new GetPublicOrganizationDocsQuery(slug));
        // Both docs are published, but only the Public one shows on the public list.
        Assert.Equal([first.Id], published.Items.Select(d => d.Id));
        Assert.Equal("# Start here", (await host.Send(new GetOrganizationDocBySlugQuery(slug, first.Slug))).Content);

        await host.Send(new ReorderOrganizationDocsCommand(Org, [second.Id, first.Id], host.UserId));
        var all = await host.Send(new GetOrganizationDocsQuery(Org, host.UserId));
        // After reordering, the Order values follow the list that was sent.
        Assert.Equal([second.Id, first.Id], all.Items.OrderBy(d => d.Order).Select(d => d.Id));
        await host.Send(new UnpublishOrganizationDocCommand(Org, first.Id, host.UserId));
        // With the Public doc unpublished, only the Private one is left published, and it never
        // shows publicly.
        Assert.Empty((await host.Send(new GetPublicOrganizationDocsQuery(slug))).Items);

        await host.Send(new DeleteOrganizationDocCommand(Org, first.Id, host.UserId));
        await host.Send(new DeleteOrganizationDocCommand(Org, second.Id, host.UserId));
        Assert.Empty((await host.Send(new GetOrganizationDocsQuery(Org, host.UserId))).Items);
    }

    [Fact]
    public async Task Members_leave_and_owners_delete_their_organization()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var (member, principal) = await Identity.JoinAsync(host);
        // The owner is the only owner, so it cannot leave.
        await Identity.Refused("SOLE_OWNER_CANNOT_LEAVE", () => host.Send(new LeaveOrganizationCommand(host.UserId)));
        var owner = host.Principal;
        try
        {
            host.Principal = principal;
            var userId = await Identity.UserIdOf(host, member.Email);
            await host.Send(new LeaveOrganizationCommand(userId));
            // After leaving, the member belongs to no organization, which lets it sign up again
            // below.
            Assert.Empty(await host.Send(new GetMyOrganizationsQuery(userId)));

            // The same subject signs up again. Eight hex digits of the member's Guid keep the new
            // organization's name and slug unique.
            var own = await host.Send(new CompleteSignupCommand(principal.FindFirst("sub")!.Value, member.Email, "Member", null, true,
                "Second " + member.Id.ToString("N")[..8], null, SlugGenerator.Generate("Second " + member.Id.ToString("N")[..8], "organization")));
            // Deleting requires the organization's exact name as confirmation.
            await Identity.Refused("CONFIRMATION_MISMATCH", () => host.Send(new DeleteOrganizationCommand(own.Id, "Another name", userId)));
            await host.Send(new DeleteOrganizationCommand(own.Id, own.Name, userId));
            Assert.Empty(await host.Send(new GetMyOrganizationsQuery(userId)));
        }
        finally { host.Principal = owner; }
        // Leaving removed the member from the host organization too.
        Assert.DoesNotContain(await host.Send(new GetOrganizationMembersQuery(Org, host.UserId)), m => m.Id == member.Id);
    }
}
