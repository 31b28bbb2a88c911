/*
 * Asks for an organisation's members, located by public GUID, for a user.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationMembers;

/// <summary>
/// Membership alone is demanded, not a named permission.
/// </summary>
[RequireOrgMembership]
public record GetOrganizationMembersQuery(
    Guid OrganizationPublicId,
    long UserId
) : IQuery<IReadOnlyList<MemberDto>>;
