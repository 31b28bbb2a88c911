using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Application.Queries.GetCustomRoles;
using Qualetro.Modules.Identity.Application.Queries.GetMyOrganizations;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationMembers;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationTeams;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Read-only tools on the active organization's access: its members, teams and custom roles, and
/// the caller's own effective permissions. Each resolves the organization from the session.
/// </summary>
[McpServerToolType]
public class IdentityTools
{
    // As with billing, an agent must not grant rights: saying so keeps it from looking for a
    // tool that does not exist.
    private const string ReadOnlyNote =
        "Read-only: membership, team and role changes are not available through MCP by design — a human does those in the web app.";

    [McpServerTool(Name = "list_org_members"), Description("List the members of the active organization with their role (and custom role, if any). Requires organization context. " + ReadOnlyNote)]
    public static async Task<string> ListOrgMembers(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = OrgSession(server, sessionStore);
        // This query gets the organization's public id and the caller's user id, as the teams
        // query does.
        var members = await mediator.Send(new GetOrganizationMembersQuery(session.OrganizationPublicId!.Value, currentUser.GetRequiredUserId()), cancellationToken);
        // The count sits beside the list so the assistant need not count it.
        return JsonSerializer.Serialize(new { members, count = members.Count }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// This is the only tool in the class with a permission attribute. The other three need
    /// organization context alone.
    /// </summary>
    [McpServerTool(Name = "list_teams"), Description("List the teams of the active organization with their member and project counts. Requires organization context. " + ReadOnlyNote)]
    [RequireMcpPermission("org:manage-teams")]
    public static async Task<string> ListTeams(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = OrgSession(server, sessionStore);
        var teams = await mediator.Send(new GetOrganizationTeamsQuery(session.OrganizationPublicId!.Value, currentUser.GetRequiredUserId()), cancellationToken);
        return JsonSerializer.Serialize(new { teams, count = teams.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "list_custom_roles"), Description("List the custom roles of the active organization with their permissions and member counts. Requires organization context. " + ReadOnlyNote)]
    public static async Task<string> ListCustomRoles(
        McpServer server,
        McpSessionStore sessionStore,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = OrgSession(server, sessionStore);
        // Unlike the other queries here, this one takes the session's internal organization id
        // rather than the public one, and no user id.
        var roles = await mediator.Send(new GetCustomRolesQuery(session.OrganizationId!.Value), cancellationToken);
        return JsonSerializer.Serialize(new { customRoles = roles, count = roles.Count }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_effective_permissions"), Description("Get your role in the active organization and the permissions it grants (for a custom role, that role's permissions). Tools needing a permission you lack are refused. Requires organization context. " + ReadOnlyNote)]
    public static async Task<string> GetEffectivePermissions(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = OrgSession(server, sessionStore);
        var orgs = await mediator.Send(new GetMyOrganizationsQuery(currentUser.GetRequiredUserId()), cancellationToken);
        // The session's organization is looked up among the caller's own memberships. An
        // organization the caller does not belong to answers ORGANIZATION_NOT_FOUND instead of a
        // role.
        var org = orgs.FirstOrDefault(o => o.Id == session.OrganizationPublicId)
                  ?? throw new NotFoundException("Organization not found or you are not a member of it.", "ORGANIZATION_NOT_FOUND");
        // Permissions are sorted by ordinal comparison, so the list comes back in the same order
        // on every call whatever order the query returns.
        return JsonSerializer.Serialize(new
        {
            organization = new { id = org.Id, name = org.Name },
            role = org.Role,
            permissions = org.Permissions.Order(StringComparer.Ordinal)
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>The session, which must carry an organization (set_context sets both of its ids).</summary>
    private static McpSessionContext OrgSession(McpServer server, McpSessionStore sessionStore)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Every tool here reads an organization id with !.Value afterwards, so this check must
        // stay before the session is returned.
        session.RequireOrgContext();
        return session;
    }
}
