using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.LeaveOrganization;

/// <summary>Command to remove the acting user's own <c>OrganizationMember</c> row.</summary>
/// <remarks>
/// <para><see cref="RequireOrgMembershipAttribute"/> — the user must be a member of the
/// organization.</para>
/// <para>There is no <c>[RequirePermission]</c>; every member may leave.</para>
/// </remarks>
[RequireOrgMembership]
public record LeaveOrganizationCommand(
    long UserId
) : ICommand;
