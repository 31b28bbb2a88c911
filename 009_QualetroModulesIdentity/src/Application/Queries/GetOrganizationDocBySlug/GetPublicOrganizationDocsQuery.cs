/*
 * Query allowed without sign-in for an organization's public doc list, keyed only by organization
 * slug and carrying no user id.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocBySlug;

[AllowAnonymousRequest("Public org handbook list: handler serves only published public docs.")]
public record GetPublicOrganizationDocsQuery(
    string OrganizationSlug
) : IQuery<OrganizationDocListDto>;
