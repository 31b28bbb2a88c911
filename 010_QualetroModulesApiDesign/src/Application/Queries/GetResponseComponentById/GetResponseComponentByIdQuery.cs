/*
 * Query record naming one response component inside a project's spec, plus the caller's user id,
 * answered with a ResponseComponentDetailDto; it takes no version id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentById;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetResponseComponentByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseComponentPublicId,
    long UserId
) : IQuery<ResponseComponentDetailDto>, IProjectScoped;
