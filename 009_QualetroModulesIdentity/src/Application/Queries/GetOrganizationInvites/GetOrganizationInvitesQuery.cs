/*
 * Lists an organization's invites for a user, tagged as needing the org:manage-members permission
 * rather than plain membership.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationInvites;

[RequirePermission("org:manage-members")]
public record GetOrganizationInvitesQuery(Guid OrganizationPublicId, long UserId) : IQuery<IReadOnlyList<InviteDto>>;
