using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponents;

/// <summary>
/// Needs the specs:read permission and Viewer access to the project; IProjectScoped marks it for
/// that project-access check. A null VersionPublicId leaves the version unspecified.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetRequestBodyComponentsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId
) : IQuery<RequestBodyComponentListDto>, IProjectScoped;
