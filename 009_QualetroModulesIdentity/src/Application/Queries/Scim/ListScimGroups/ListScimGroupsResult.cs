/*
 * One page of SCIM group resources, with the total match count, start index and page size.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.Scim.ListScimGroups;

public record ListScimGroupsResult(
    IReadOnlyList<ScimGroupResource> Resources,
    int TotalResults,
    int StartIndex,
    int ItemsPerPage);
