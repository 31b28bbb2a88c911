using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetAuthenticatedVersions;

/// <summary>
/// Returns the versions with hosted documentation (internal or public) for the authenticated
/// portal experience.
/// </summary>
[RequireOrgMembership]
public record GetAuthenticatedVersionsQuery(
    long OrganizationId,
    string PublicSlug
) : IQuery<PublicVersionListDto>;
