/*
 * Query for an organization's group-role mappings, tagged as requiring org membership and
 * returning a read-only list.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetGroupRoleMappings;

[RequireOrgMembership]
public record GetGroupRoleMappingsQuery(Guid OrganizationPublicId, long UserId) : IQuery<IReadOnlyList<GroupRoleMappingDto>>;
