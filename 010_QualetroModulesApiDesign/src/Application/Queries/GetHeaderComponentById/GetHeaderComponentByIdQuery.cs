using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentById;

/// <summary>
/// Query to get a specific header component by its public ID.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderComponentByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderComponentPublicId,
    long UserId) : IQuery<HeaderComponentDetailDto>, IProjectScoped;
