using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Identity.Application.Commands.AcceptInvite;
using Qualetro.Modules.Identity.Application.Commands.AddTeamMember;
using Qualetro.Modules.Identity.Application.Commands.AssignCustomRole;
using Qualetro.Modules.Identity.Application.Commands.AssignProjectToTeam;
using Qualetro.Modules.Identity.Application.Commands.ChangeMemberRole;
using Qualetro.Modules.Identity.Application.Commands.ChangeTeamProjectRole;
using Qualetro.Modules.Identity.Application.Commands.CompleteSignup;
using Qualetro.Modules.Identity.Application.Commands.CreateApiKey;
using Qualetro.Modules.Identity.Application.Commands.CreateCustomRole;
using Qualetro.Modules.Identity.Application.Commands.CreateInvite;
using Qualetro.Modules.Identity.Application.Commands.CreateTeam;
using Qualetro.Modules.Identity.Application.Commands.DeleteCustomRole;
using Qualetro.Modules.Identity.Application.Commands.DeleteOrganization;
using Qualetro.Modules.Identity.Application.Commands.DeleteTeam;
using Qualetro.Modules.Identity.Application.Commands.RemoveMember;
using Qualetro.Modules.Identity.Application.Commands.RemoveProjectFromTeam;
using Qualetro.Modules.Identity.Application.Commands.RemoveTeamMember;
using Qualetro.Modules.Identity.Application.Commands.RevokeApiKey;
using Qualetro.Modules.Identity.Application.Commands.RevokeInvite;
using Qualetro.Modules.Identity.Application.Commands.UpdateApiKeyScopes;
using Qualetro.Modules.Identity.Application.Commands.UpdateCustomRole;
using Qualetro.Modules.Identity.Application.Commands.UpdateTeam;
using Qualetro.Modules.Identity.Application.Queries.ExportSecurityAuditLogs;
using Qualetro.Modules.Identity.Application.Queries.GetAllPermissions;
using Qualetro.Modules.Identity.Application.Queries.GetApiKeyDetail;
using Qualetro.Modules.Identity.Application.Queries.GetApiKeys;
using Qualetro.Modules.Identity.Application.Queries.GetCustomRoleById;
using Qualetro.Modules.Identity.Application.Queries.GetCurrentUser;
using Qualetro.Modules.Identity.Application.Queries.GetCustomRoles;
using Qualetro.Modules.Identity.Application.Queries.GetInviteByToken;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationInvites;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationMembers;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationTeams;
using Qualetro.Modules.Identity.Application.Queries.GetProjectTeams;
using Qualetro.Modules.Identity.Application.Queries.GetSecurityAuditLogs;
using Qualetro.Modules.Identity.Application.Queries.GetTeamMembers;
using Qualetro.Modules.Identity.Application.Queries.GetTeamProjects;
using Qualetro.Modules.Identity.Application.Queries.ValidateApiKey;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Text;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Identity's members, invites, teams, custom roles, API keys and security audit logs through the
/// program's mediator, as the seeded owner and as a second member who joined by an invite.
/// </summary>
[Collection(ProgramHost.Collection)]
public class IdentityAccessTests(ProgramHost host)
{
    /// <summary>
    /// Most commands here take the organization's public Guid. The custom-role commands take
    /// host.OrganizationId instead.
    /// </summary>
    private Guid Org => Guid.Parse(host.OrganizationPublicId);

    [Fact]
    public async Task Members_join_by_invite_change_role_and_are_removed()
    {
        // Tests share one host and its plan, and the audit-log test leaves it on whatever it set
        // last. So each test that needs paid features sets the plan itself.
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var ownerEmail = (await host.Send(new GetCurrentUserQuery(host.UserId))).Email;
        // The seeded owner is already in the organization, so inviting the owner's own address is
        // refused with ALREADY_MEMBER.
        await Identity.Refused("ALREADY_MEMBER", () => host.Send(new CreateInviteCommand(Org, ownerEmail, MemberRole.Member, host.UserId)));

        // This address never joins, so the invite stays Pending until it is revoked below.
        var invite = await host.Send(new CreateInviteCommand(Org, "later@example.com", MemberRole.Member, host.UserId));
        Assert.Contains(await host.Send(new GetOrganizationInvitesQuery(Org, host.UserId)), i => i.Id == invite.Id && i.Status == InviteStatus.Pending);
        // The token is read straight from the invites table.
        var token = await Identity.InviteToken(host, invite.Id);
        var read = await host.Send(new GetInviteByTokenQuery(token));
        Assert.True(read.CanBeAccepted);
        Assert.Equal("Test Organization", read.OrganizationName);
        await host.Send(new RevokeInviteCommand(Org, invite.Id, host.UserId));
        // A revoked invite is still found by its token, and it reports Revoked instead of
        // disappearing.
        Assert.Equal(InviteStatus.Revoked, (await host.Send(new GetInviteByTokenQuery(token))).Status);

        var (member, principal) = await Identity.JoinAsync(host);
        var members = await host.Send(new GetOrganizationMembersQuery(Org, host.UserId));
        Assert.Contains(members, m => m.Id == member.Id && m.Role == MemberRole.Member);
        // The role is changed while still signed in as the owner, so the member later sees itself
        // as Admin.
        await host.Send(new ChangeMemberRoleCommand(Org, member.Id, MemberRole.Admin, host.UserId));
        // The owner's principal is kept so it can be restored. The member's numeric user id is
        // looked up by e-mail because the member DTO carries a Guid.
        var (owner, memberUserId) = (host.Principal, await Identity.UserIdOf(host, member.Email));
        try
        {
            // host.Principal is shared across tests. The finally block puts the owner back even
            // when an assertion fails, so later tests don't run as the member.
            host.Principal = principal;
            var seen = await host.Send(new GetOrganizationMembersQuery(Org, memberUserId));
            Assert.Contains(seen, m => m.Email == ownerEmail && m.Role == MemberRole.Owner);
            Assert.Contains(seen, m => m.Id == member.Id && m.Role == MemberRole.Admin);
        }
        finally { host.Principal = owner; }
        // Tests share one organization, so each one removes the member it added.
        await host.Send(new RemoveMemberCommand(Org, member.Id, host.UserId));
        Assert.DoesNotContain(await host.Send(new GetOrganizationMembersQuery(Org, host.UserId)), m => m.Id == member.Id);
    }

    [Fact]
    public async Task Teams_hold_members_and_projects()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        // Team names must be unique in the organization, and the organization outlives each test.
        // Eight hex digits of a fresh Guid keep runs from colliding.
        var name = "Team " + Guid.NewGuid().ToString("N")[..8];
        var team = await host.Send(new CreateTeamCommand(Org, name, "first", host.UserId));
        // The same name is refused even with a different description.
        await Identity.Refused("TEAM_NAME_DUPLICATE", () => host.Send(new CreateTeamCommand(Org, name, null, host.UserId)));
        await host.Send(new UpdateTeamCommand(Org, team.Id, name + " renamed", "second", host.UserId));
        Assert.Contains(await host.Send(new GetOrganizationTeamsQuery(Org, host.UserId)), t => t.Id == team.Id && t.Name == name + " renamed");

        var (member, _) = await Identity.JoinAsync(host);
        // Team membership is keyed by the member's UserId, not the membership Id that
        // RemoveMemberCommand takes.
        await host.Send(new AddTeamMemberCommand(Org, team.Id, member.UserId, host.UserId));
        Assert.Contains(await host.Send(new GetTeamMembersQuery(Org, team.Id, host.UserId)), m => m.UserId == member.UserId);
        var project = Guid.Parse(host.ProjectId);
        await host.Send(new AssignProjectToTeamCommand(Org, team.Id, project, TeamProjectRole.Viewer, host.UserId));
        // The project is assigned as Viewer and then raised, so the query below proves the role
        // change and not just the assignment.
        await host.Send(new ChangeTeamProjectRoleCommand(Org, team.Id, project, TeamProjectRole.Editor, host.UserId));
        Assert.Contains(await host.Send(new GetTeamProjectsQuery(Org, team.Id, host.UserId)), p => p.ProjectPublicId == project && p.Role == TeamProjectRole.Editor);
        Assert.Contains(await host.Send(new GetProjectTeamsQuery(Org, project, host.UserId)), t => t.TeamPublicId == team.Id);

        await host.Send(new RemoveProjectFromTeamCommand(Org, team.Id, project, host.UserId));
        // The team was created by this test, so once its one project and one member are removed,
        // both lists must be empty.
        Assert.Empty(await host.Send(new GetTeamProjectsQuery(Org, team.Id, host.UserId)));
        await host.Send(new RemoveTeamMemberCommand(Org, team.Id, member.UserId, host.UserId));
        Assert.Empty(await host.Send(new GetTeamMembersQuery(Org, team.Id, host.UserId)));
        await host.Send(new DeleteTeamCommand(Org, team.Id, host.UserId));
        Assert.DoesNotContain(await host.Send(new GetOrganizationTeamsQuery(Org, host.UserId)), t => t.Id == team.Id);
        await host.Send(new RemoveMemberCommand(Org, member.Id, host.UserId));
    }

    [Fact]
    public async Task Custom_roles_are_made_from_permissions_and_assigned_to_members()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        // Permissions come back in groups; only the flat list is needed.
        var permissions = (await host.Send(new GetAllPermissionsQuery())).SelectMany(g => g.Permissions).ToList();
        Assert.NotEmpty(permissions);
        var name = "Reviewer " + Guid.NewGuid().ToString("N")[..8];
        var role = await host.Send(new CreateCustomRoleCommand(host.OrganizationId, name, "reads", "#336699", [Permissions.ProjectsRead], host.UserId));
        // The name gets an extra "x" so the refusal can only come from the unknown permission and
        // not from a duplicate name.
        await Identity.Refused("INVALID_PERMISSIONS", () => host.Send(new CreateCustomRoleCommand(host.OrganizationId, name + "x", null, null, ["projects:fly"], host.UserId)));
        await host.Send(new UpdateCustomRoleCommand(role.Id, host.OrganizationId, null, null, null, [Permissions.ProjectsRead, Permissions.SpecsRead], host.UserId));
        Assert.Contains(await host.Send(new GetCustomRolesQuery(host.OrganizationId)), r => r.Id == role.Id && r.PermissionCount == 2);

        var (member, _) = await Identity.JoinAsync(host);
        await host.Send(new AssignCustomRoleCommand(member.Id, role.Id, host.OrganizationId, host.UserId));
        var assigned = (await host.Send(new GetOrganizationMembersQuery(Org, host.UserId))).Single(m => m.Id == member.Id);
        Assert.Equal((MemberRole.Custom, name), (assigned.Role, assigned.CustomRoleName));
        // The role is new and this member is its only holder, so the count is exactly 1.
        Assert.Equal(1, (await host.Send(new GetCustomRoleByIdQuery(role.Id, host.OrganizationId))).MemberCount);

        // The member is removed first, so the role has no members left when it is deleted.
        await host.Send(new RemoveMemberCommand(Org, member.Id, host.UserId));
        await host.Send(new DeleteCustomRoleCommand(role.Id, host.OrganizationId, host.UserId));
        Assert.DoesNotContain(await host.Send(new GetCustomRolesQuery(host.OrganizationId)), r => r.Id == role.Id);
    }

    [Fact]
    public async Task The_identity_tools_show_the_owner_a_team_a_custom_role_and_the_owner_permissions()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var team = await host.Send(new CreateTeamCommand(Org, "Tools " + Guid.NewGuid().ToString("N")[..8], null, host.UserId));
        var role = await host.Send(new CreateCustomRoleCommand(host.OrganizationId, "Viewer " + Guid.NewGuid().ToString("N")[..8], null, null, [Permissions.ProjectsRead], host.UserId));
        // Calls a tool, fails with the tool's own JSON if it reported an error, and returns the
        // array under the given property.
        async Task<List<System.Text.Json.JsonElement>> Listed(string tool, string property)
        {
            var (json, isError) = await host.Call(tool);
            Assert.False(isError, json.ToString());
            return json.GetProperty(property).EnumerateArray().ToList();
        }
        // JsonElement.ToString gives a string's value but an array's raw JSON text. That is why
        // permissions are compared with a JSON literal.
        string Text(System.Text.Json.JsonElement item, string property) => item.GetProperty(property).ToString();
        // This relies on the owner being named "Owner". The profile test in
        // IdentityOrganizationTests renames the owner and then sets that name back.
        Assert.Contains(await Listed("list_org_members", "members"), m => Text(m, "role") == "owner" && Text(m, "name") == "Owner");
        Assert.Contains(await Listed("list_teams", "teams"), t => Text(t, "id") == team.Id.ToString());
        Assert.Contains(await Listed("list_custom_roles", "customRoles"), r => Text(r, "id") == role.Id.ToString() && Text(r, "permissions") == """["projects:read"]""");
        var (mine, _) = await host.Call("get_effective_permissions");
        Assert.Equal("owner", Text(mine, "role"));
        // The owner holds every permission, and the tool lists them in ordinal order.
        Assert.Equal(Permissions.All.Order(StringComparer.Ordinal), mine.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()!));

        await host.Send(new DeleteTeamCommand(Org, team.Id, host.UserId));
        await host.Send(new DeleteCustomRoleCommand(role.Id, host.OrganizationId, host.UserId));
    }

    [Fact]
    public async Task Api_keys_are_made_scoped_listed_and_a_revoked_key_is_refused_at_start()
    {
        var project = Guid.Parse(host.ProjectId);
        // The key starts scoped to reading specs on one project.
        var key = await host.Send(new CreateApiKeyCommand(Org, "CI key", host.UserId, Scopes: [new ApiKeyScopeInput(Permissions.SpecsRead, project)]));
        Assert.Contains(await host.Send(new GetApiKeysQuery(Org, host.UserId)), k => k.Id == key.Id && !k.IsRevoked);
        // The new scope list replaces the old one, and a scope given without a project comes back
        // with a null project.
        await host.Send(new UpdateApiKeyScopesCommand(Org, key.Id, host.UserId, [new ApiKeyScopeInput(Permissions.ProjectsRead)]));
        var detail = await host.Send(new GetApiKeyDetailQuery(Org, key.Id, host.UserId));
        // Scopes are compared by record value equality.
        Assert.Equal([new ApiKeyScopeResponseDto(Permissions.ProjectsRead, null)], detail.Scopes);
        var valid = await host.Send(new ValidateApiKeyQuery(key.ApiKey));
        Assert.True(valid.IsValid && valid.OrganizationId == host.OrganizationId && valid.UserId == host.UserId);
        // The key's scopes land on the principal as one "api_key_scopes" claim. The check is a
        // substring match on its value.
        var (principal, _) = await DirectModeCaller.ResolveAsync(host.Services, key.ApiKey);
        Assert.Contains(Permissions.ProjectsRead, principal!.FindFirstValue("api_key_scopes"));

        await host.Send(new RevokeApiKeyCommand(Org, key.Id, host.UserId));
        // A revoked key yields no principal and an error that mentions "refused".
        var (refused, error) = await DirectModeCaller.ResolveAsync(host.Services, key.ApiKey);
        Assert.Null(refused);
        Assert.Contains("refused", error);
        // A fresh Guid matches no key.
        await Identity.Refused("API_KEY_NOT_FOUND", () => host.Send(new GetApiKeyDetailQuery(Org, Guid.NewGuid(), host.UserId)));
    }

    [Fact]
    public async Task Security_audit_logs_are_read_and_exported_on_a_plan_that_has_them()
    {
        // On the Free plan, reading audit logs throws PaymentRequiredException rather than
        // returning an empty page.
        host.PutOnPaidPlan(PlanTier.Free);
        await Assert.ThrowsAsync<PaymentRequiredException>(() => host.Send(new GetSecurityAuditLogsQuery(Org, host.UserId)));
        host.PutOnPaidPlan(PlanTier.Enterprise);
        // A fresh address lets the Details match find this run's event among those left by other
        // tests.
        var invite = await host.Send(new CreateInviteCommand(Org, $"audit-{Guid.NewGuid():N}@example.com", MemberRole.Member, host.UserId));
        await host.Send(new RevokeInviteCommand(Org, invite.Id, host.UserId));

        // Other tests also invite users. Take 200 keeps this run's event within the one page read.
        var page = await host.Send(new GetSecurityAuditLogsQuery(Org, host.UserId, EventType: "user.invited", Take: 200));
        Assert.Contains(page.Items, l => l.Details?.Contains(invite.Email) == true);
        var exported = await host.Send(new ExportSecurityAuditLogsQuery(Org, host.UserId, EventTypePrefix: "user."));
        Assert.Contains(exported, l => l.Details?.Contains(invite.Email) == true);
        // The prefix filter must exclude every event type outside "user.".
        Assert.All(exported, l => Assert.StartsWith("user.", l.EventType));
    }
}

/// <summary>Steps of Identity's flows that several tests take.</summary>
internal static class Identity
{
    /// <summary>
    /// ThrowsAnyAsync also accepts types derived from QualetroException. The refusal is then told
    /// apart by its Code.
    /// </summary>
    public static async Task Refused(string code, Func<Task> send) =>
        Assert.Equal(code, (await Assert.ThrowsAnyAsync<QualetroException>(send)).Code);

    /// <summary>
    /// A non-null authentication type makes the identity count as authenticated.
    /// </summary>
    public static ClaimsPrincipal Local(string subject, string email) =>
        new(new ClaimsIdentity([new Claim("sub", subject), new Claim("email", email), new Claim("name", "Member")], "Local"));

    public static async Task<string> InviteToken(ProgramHost host, Guid invitePublicId)
    {
        // A fresh scope gives a fresh DbContext, disposed on return. IgnoreQueryFilters keeps
        // global filters from hiding the row, and SingleAsync throws unless exactly one invite
        // matches.
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().OrganizationInvites.IgnoreQueryFilters()
            .Where(i => i.PublicId == invitePublicId).Select(i => i.Token).SingleAsync();
    }

    public static async Task<long> UserIdOf(ProgramHost host, string email)
    {
        using var scope = host.Services.CreateScope();
        // Users are matched by e-mail across all query filters. Duplicate addresses would make
        // SingleAsync throw.
        return await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Users.IgnoreQueryFilters().Where(u => u.Email == email).Select(u => u.Id).SingleAsync();
    }

    /// <summary>
    /// A local user signs up with an organization of its own (signup), deletes it, and accepts the
    /// host organization's invite: the member as the owner sees it, and the member's sign-in.
    /// </summary>
    public static async Task<(MemberDto Member, ClaimsPrincipal Principal)> JoinAsync(ProgramHost host, bool emailVerified = true)
    {
        var org = Guid.Parse(host.OrganizationPublicId);
        // "local|" is 6 characters, so subject[6..18] takes the first 12 hex digits of the Guid.
        // For example, "local|0f3a9c…" gives "0f3a9c…" for the address and the organization name.
        var subject = "local|" + Guid.NewGuid().ToString("N");
        var email = $"member-{subject[6..18]}@example.com";
        // The invite is created while still signed in as the owner.
        var invite = await host.Send(new CreateInviteCommand(org, email, MemberRole.Member, host.UserId));
        var token = await InviteToken(host, invite.Id);
        var owner = host.Principal;
        var principal = Local(subject, email);
        try
        {
            host.Principal = principal;
            // Signing up gives the user an organization of its own. That is why the first accept
            // below is refused.
            var own = await host.Send(new CompleteSignupCommand(subject, email, "Member", null, emailVerified,
                "Own " + subject[6..18], null, SlugGenerator.Generate("Own " + subject[6..18], "organization")));
            var userId = await UserIdOf(host, email);
            await Refused("USER_ALREADY_HAS_ORGANIZATION", () => host.Send(new AcceptInviteCommand(token, userId)));
            // Deleting the user's own organization is what lets the same invite token be accepted
            // next.
            await host.Send(new DeleteOrganizationCommand(own.Id, own.Name, userId));
            Assert.Equal(org, (await host.Send(new AcceptInviteCommand(token, userId))).Id);
        }
        finally { host.Principal = owner; }
        // The member is read back as the owner, after the principal is restored.
        var member = (await host.Send(new GetOrganizationMembersQuery(org, host.UserId))).Single(m => m.Email == email);
        return (member, principal);
    }
}
