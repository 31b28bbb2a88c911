/*
 * Lists an organization's docs for a member; the published flag and visibility filters both
 * default to null, so callers may omit either one.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocs;

[RequireOrgMembership]
public record GetOrganizationDocsQuery(
    Guid OrganizationPublicId,
    long UserId,
    bool? IsPublished = null,
    string? Visibility = null
) : IQuery<OrganizationDocListDto>;
