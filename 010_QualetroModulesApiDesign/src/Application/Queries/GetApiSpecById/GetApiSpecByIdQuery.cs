using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecById;

/// <summary>
/// The spec is looked up by its public id within ProjectPublicId, gated by specs:read and project
/// Viewer role.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetApiSpecByIdQuery(Guid ProjectPublicId, Guid SpecPublicId, long UserId) : IQuery<ApiSpecDetailDto>, IProjectScoped;
