/*
 * One page of SCIM user resources, with the total match count, start index and page size.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.Scim.ListScimUsers;

public record ListScimUsersResult(
    IReadOnlyList<ScimUserResource> Resources,
    int TotalResults,
    int StartIndex,
    int ItemsPerPage);
