using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Identity.Application.Commands.AddDomain;
using Qualetro.Modules.Identity.Application.Commands.CreateCustomRole;
using Qualetro.Modules.Identity.Application.Commands.CreateGroupRoleMapping;
using Qualetro.Modules.Identity.Application.Commands.CreateScimBearerToken;
using Qualetro.Modules.Identity.Application.Commands.CreateSsoConnection;
using Qualetro.Modules.Identity.Application.Commands.CreateTeam;
using Qualetro.Modules.Identity.Application.Commands.DeleteCustomRole;
using Qualetro.Modules.Identity.Application.Commands.DeleteDomain;
using Qualetro.Modules.Identity.Application.Commands.DeleteGroupRoleMapping;
using Qualetro.Modules.Identity.Application.Commands.DeleteSsoConnection;
using Qualetro.Modules.Identity.Application.Commands.DeleteTeam;
using Qualetro.Modules.Identity.Application.Commands.RemoveMember;
using Qualetro.Modules.Identity.Application.Commands.RevokeScimBearerToken;
using Qualetro.Modules.Identity.Application.Commands.RotateScimBearerToken;
using Qualetro.Modules.Identity.Application.Commands.Scim.CreateScimGroup;
using Qualetro.Modules.Identity.Application.Commands.Scim.DeleteScimGroup;
using Qualetro.Modules.Identity.Application.Commands.Scim.PatchScimGroup;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimDeleteUser;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimPatchUser;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimReplaceUser;
using Qualetro.Modules.Identity.Application.Commands.TestSsoConnection;
using Qualetro.Modules.Identity.Application.Commands.UpdateDomain;
using Qualetro.Modules.Identity.Application.Commands.UpdateGroupRoleMapping;
using Qualetro.Modules.Identity.Application.Commands.UpdateSsoConnection;
using Qualetro.Modules.Identity.Application.Commands.VerifyDomain;
using Qualetro.Modules.Identity.Application.Queries.GetGroupRoleMappings;
using Qualetro.Modules.Identity.Application.Queries.GetMyOrganizations;
using Qualetro.Modules.Identity.Application.Queries.GetScimBearerTokens;
using Qualetro.Modules.Identity.Application.Queries.GetSsoConnectionById;
using Qualetro.Modules.Identity.Application.Queries.GetSsoConnections;
using Qualetro.Modules.Identity.Application.Queries.GetVerifiedDomains;
using Qualetro.Modules.Identity.Application.Queries.Scim.GetScimGroup;
using Qualetro.Modules.Identity.Application.Queries.Scim.GetScimUser;
using Qualetro.Modules.Identity.Application.Queries.Scim.ListScimGroups;
using Qualetro.Modules.Identity.Application.Queries.Scim.ListScimUsers;
using Qualetro.Modules.Identity.Application.Queries.ValidateScimBearerToken;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Identity's verified domains (the DNS stand-in), SSO connections (the Auth0 stand-in at its HTTP boundary),
/// group-role mappings, SCIM bearer tokens and SCIM users and groups, through the program's mediator.
/// </summary>
[Collection(ProgramHost.Collection)]
public class IdentitySsoScimTests(ProgramHost host)
{
    private Guid Org => Guid.Parse(host.OrganizationPublicId);

    private async Task<string> Slug() => (await host.Send(new GetMyOrganizationsQuery(host.UserId))).Single().Slug;

    [Fact]
    public async Task Domains_are_added_verified_by_their_TXT_record_and_deleted_and_sso_is_enforced_only_on_a_verified_one()
    {
        var name = $"corp-{Guid.NewGuid():N}"[..20] + ".test";
        var domain = await host.Send(new AddDomainCommand(Org, name.ToUpperInvariant(), host.UserId));
        Assert.Equal((name, null), (domain.Domain, domain.VerifiedAt));
        Assert.False(string.IsNullOrEmpty(domain.VerificationToken));
        await Identity.Refused("DOMAIN_ALREADY_REGISTERED", () => host.Send(new AddDomainCommand(Org, name, host.UserId)));
        Assert.Contains(await host.Send(new GetVerifiedDomainsQuery(Org, host.UserId)), d => d.Id == domain.Id);
        await Identity.Refused("DOMAIN_NOT_VERIFIED", () => host.Send(new UpdateDomainCommand(Org, domain.Id, true, host.UserId)));

        host.DnsServer.Set(name, "TXT", domain.VerificationRecordValue!);
        try
        {
            Assert.NotNull((await host.Send(new VerifyDomainCommand(Org, domain.Id, host.UserId))).VerifiedAt);
            Assert.True((await host.Send(new UpdateDomainCommand(Org, domain.Id, true, host.UserId))).SsoRequired);
        }
        finally { host.DnsServer.Set(name, "TXT"); }
        await host.Send(new DeleteDomainCommand(Org, domain.Id, host.UserId));
        Assert.DoesNotContain(await host.Send(new GetVerifiedDomainsQuery(Org, host.UserId)), d => d.Id == domain.Id);
    }

    /// <summary>A member who signs in with a password under a domain made SSO-only keeps a grace period to move over.</summary>
    [Fact]
    public async Task Enforcing_sso_on_a_domain_gives_its_password_members_a_grace_period()
    {
        var (member, _) = await Identity.JoinAsync(host);
        var userId = await Identity.UserIdOf(host, member.Email);
        var domain = await host.Send(new AddDomainCommand(Org, "example.com", host.UserId));
        host.DnsServer.Set("example.com", "TXT", domain.VerificationRecordValue!);
        try
        {
            await host.Send(new VerifyDomainCommand(Org, domain.Id, host.UserId));
            await host.Send(new UpdateDomainCommand(Org, domain.Id, true, host.UserId));
        }
        finally { host.DnsServer.Set("example.com", "TXT"); }
        using (var scope = host.Services.CreateScope())
        {
            var state = await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().SsoMigrationStates.IgnoreQueryFilters().SingleAsync(s => s.UserId == userId);
            Assert.True(state.GracePeriodEndsAt > DateTime.UtcNow, $"grace period ends {state.GracePeriodEndsAt:O}");
        }
        await host.Send(new DeleteDomainCommand(Org, domain.Id, host.UserId));
        await host.Send(new RemoveMemberCommand(Org, member.Id, host.UserId));
    }

    [Fact]
    public async Task Sso_connections_are_registered_activated_tested_and_deleted()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        const string metadata = """<EntityDescriptor xmlns="urn:oasis:names:tc:SAML:2.0:metadata" entityID="https://idp.example.com"/>""";
        await Identity.Refused("SSO_METADATA_REQUIRED", () => host.Send(new CreateSsoConnectionCommand(Org, "Corp", SsoProtocol.Saml, null, null, null, "{}", false, null, host.UserId)));
        var created = await host.Send(new CreateSsoConnectionCommand(Org, "Corp IdP", SsoProtocol.Saml, null, metadata, null, """{"email":"email"}""", true, null, host.UserId));
        Assert.Equal(SsoConnectionStatus.Draft, created.Status);
        Assert.StartsWith("urn:auth0:", created.EntityId);

        var active = await host.Send(new UpdateSsoConnectionCommand(Org, created.Id, "Corp SSO", null, null, null, null, null, null, true, null, host.UserId));
        Assert.Equal((SsoConnectionStatus.Active, "Corp SSO"), (active.Status, active.Name));
        Assert.Contains(await host.Send(new GetSsoConnectionsQuery(Org, host.UserId)), c => c.Id == created.Id);
        Assert.True((await host.Send(new GetSsoConnectionByIdQuery(Org, created.Id, host.UserId))).HasMetadataXml);
        var login = await host.Send(new TestSsoConnectionCommand(Org, created.Id, host.UserId));
        Assert.Contains("connection=" + created.Auth0ConnectionName, login.UniversalLoginUrl);
        Assert.Contains(login.StateToken, login.UniversalLoginUrl);

        await host.Send(new UpdateSsoConnectionCommand(Org, created.Id, null, null, null, null, null, null, null, null, true, host.UserId));
        await host.Send(new DeleteSsoConnectionCommand(Org, created.Id, host.UserId));
        Assert.DoesNotContain(await host.Send(new GetSsoConnectionsQuery(Org, host.UserId)), c => c.Id == created.Id);
    }

    [Fact]
    public async Task Group_role_mappings_tie_an_external_group_to_a_role_and_team()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var role = await host.Send(new CreateCustomRoleCommand(host.OrganizationId, "Mapped " + suffix, null, null, [Permissions.ProjectsRead], host.UserId));
        var team = await host.Send(new CreateTeamCommand(Org, "Mapped " + suffix, null, host.UserId));
        var mapping = await host.Send(new CreateGroupRoleMappingCommand(Org, "engineers-" + suffix, null, role.Id, team.Id, 10, host.UserId));
        Assert.Equal((role.Id, team.Id), (mapping.CustomRoleId, mapping.TeamId));
        await Identity.Refused("GROUP_MAPPING_DUPLICATE", () => host.Send(new CreateGroupRoleMappingCommand(Org, "engineers-" + suffix, null, role.Id, team.Id, 5, host.UserId)));
        var updated = await host.Send(new UpdateGroupRoleMappingCommand(Org, mapping.Id, null, "ext-1", null, null, true, 20, host.UserId));
        Assert.Equal(("ext-1", null, 20), (updated.ExternalGroupId, updated.TeamId, updated.Priority));
        Assert.Contains(await host.Send(new GetGroupRoleMappingsQuery(Org, host.UserId)), m => m.Id == mapping.Id && m.Priority == 20);
        await host.Send(new DeleteGroupRoleMappingCommand(Org, mapping.Id, host.UserId));
        Assert.DoesNotContain(await host.Send(new GetGroupRoleMappingsQuery(Org, host.UserId)), m => m.Id == mapping.Id);
        await host.Send(new DeleteTeamCommand(Org, team.Id, host.UserId));
        await host.Send(new DeleteCustomRoleCommand(role.Id, host.OrganizationId, host.UserId));
    }

    [Fact]
    public async Task Scim_bearer_tokens_are_made_validated_rotated_and_revoked()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var slug = await Slug();
        await Identity.Refused("SCIM_TOKEN_INVALID_EXPIRY", () => host.Send(new CreateScimBearerTokenCommand(Org, "Okta", null, DateTime.UtcNow.AddDays(-1), host.UserId)));
        var token = await host.Send(new CreateScimBearerTokenCommand(Org, "Okta", null, DateTime.UtcNow.AddDays(30), host.UserId));
        var valid = await host.Send(new ValidateScimBearerTokenQuery(token.PlaintextToken, slug, "127.0.0.1"));
        Assert.True(valid.IsValid && valid.OrganizationId == host.OrganizationId && valid.TokenPublicId == token.Id, valid.ReasonDescription);
        Assert.False((await host.Send(new ValidateScimBearerTokenQuery(token.PlaintextToken + "x", slug, "127.0.0.1"))).IsValid);

        var rotated = await host.Send(new RotateScimBearerTokenCommand(Org, token.Id, host.UserId));
        Assert.False((await host.Send(new ValidateScimBearerTokenQuery(token.PlaintextToken, slug, "127.0.0.1"))).IsValid);
        Assert.True((await host.Send(new ValidateScimBearerTokenQuery(rotated.PlaintextToken, slug, "127.0.0.1"))).IsValid);
        Assert.Contains(await host.Send(new GetScimBearerTokensQuery(Org, host.UserId)), t => t.Id == rotated.Id && !t.IsRevoked && t.LastUsedAt != null);
        await host.Send(new RevokeScimBearerTokenCommand(Org, rotated.Id, host.UserId));
        Assert.False((await host.Send(new ValidateScimBearerTokenQuery(rotated.PlaintextToken, slug, "127.0.0.1"))).IsValid);
    }

    [Fact]
    public async Task Scim_users_and_groups_are_provisioned_patched_and_removed()
    {
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var slug = await Slug();
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var email = $"scim-{suffix}@example.com";
        string[] userSchema = ["urn:ietf:params:scim:schemas:core:2.0:User"];
        var write = new ScimUserWriteRequest(userSchema, "ext-" + suffix, email, new ScimName("Ada", "Lovelace", null), [new ScimEmail(email, true, "work")], true);
        var created = await host.Send(new ScimProvisionUserCommand(slug, write, null, false));
        Assert.True(created.WasCreated);
        var again = await host.Send(new ScimProvisionUserCommand(slug, write, null, true));
        Assert.Equal((false, created.Resource.Id), (again.WasCreated, again.Resource.Id));
        var memberId = Guid.Parse(created.Resource.Id!);
        Assert.Equal(email, (await host.Send(new GetScimUserQuery(slug, memberId))).UserName);
        Assert.Equal(1, (await host.Send(new ListScimUsersQuery(slug, $"userName eq \"{email}\"", 1, 10))).TotalResults);
        Assert.Equal(1, (await host.Send(new ListScimUsersQuery(slug, $"emails[type eq \"work\"].value eq \"{email}\"", 1, 10))).TotalResults);

        var replaced = await host.Send(new ScimReplaceUserCommand(slug, memberId, write with { Name = new ScimName("Augusta", "King", null) }));
        Assert.Equal("Augusta", replaced.Resource.Name?.GivenName);
        var group = await host.Send(new CreateScimGroupCommand(slug, new ScimGroupWriteRequest([ScimGroupDto.GroupSchema], "grp-" + suffix, "Engineers " + suffix,
            [new ScimGroupMemberRef(memberId.ToString(), email, "")])));
        Assert.Single(group.Members);
        var patchOp = "urn:ietf:params:scim:api:messages:2.0:PatchOp";
        await Identity.Refused("SCIM_PATCH_INVALID_OP", () => host.Send(new PatchScimGroupCommand(slug, Guid.Parse(group.Id), new ScimPatchRequest([patchOp], [new ScimPatchOperation("move", "members", null!)]))));
        var patched = await host.Send(new PatchScimGroupCommand(slug, Guid.Parse(group.Id), new ScimPatchRequest([patchOp],
            [new ScimPatchOperation("replace", "displayName", "Builders " + suffix), new ScimPatchOperation("remove", "members", JsonSerializer.SerializeToElement(new[] { new { value = memberId.ToString() } }))])));
        Assert.Equal(("Builders " + suffix, 0), (patched.DisplayName, patched.Members.Length));
        Assert.Equal("Builders " + suffix, (await host.Send(new GetScimGroupQuery(slug, Guid.Parse(group.Id)))).DisplayName);
        Assert.Equal(1, (await host.Send(new ListScimGroupsQuery(slug, $"displayName eq \"Builders {suffix}\"", 1, 10))).TotalResults);
        await host.Send(new DeleteScimGroupCommand(slug, Guid.Parse(group.Id)));

        var inactive = await host.Send(new ScimPatchUserCommand(slug, memberId, new ScimPatchRequest([patchOp], [new ScimPatchOperation("replace", "active", false)])));
        Assert.False(inactive.Resource.Active);
        await host.Send(new ScimDeleteUserCommand(slug, memberId));
        Assert.False((await host.Send(new GetScimUserQuery(slug, memberId))).Active);
        await host.Send(new RemoveMemberCommand(Org, memberId, host.UserId));
    }
}
