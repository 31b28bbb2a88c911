/*
 * Defines a read query answered with a ResponseComponentListDto for one spec, scoped by
 * organization, project and a nullable version.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponents;

/// <summary>
/// Uses the same permission and role attributes and the same parameter order as the counts query.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetResponseComponentsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId
) : IQuery<ResponseComponentListDto>, IProjectScoped;
