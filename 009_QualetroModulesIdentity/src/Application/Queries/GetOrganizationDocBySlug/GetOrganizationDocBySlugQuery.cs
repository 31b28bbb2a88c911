/*
 * Query allowed without sign-in that finds one doc's detail by two slugs, the organization's and
 * then the doc's, and carries no user id.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocBySlug;

[AllowAnonymousRequest("Public org handbook page: handler serves only published public docs.")]
public record GetOrganizationDocBySlugQuery(
    string OrganizationSlug,
    string DocSlug
) : IQuery<OrganizationDocDetailDto>;
