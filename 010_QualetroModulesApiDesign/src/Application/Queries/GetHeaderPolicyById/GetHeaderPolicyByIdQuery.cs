using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyById;

/// <summary>
/// Query to fetch full header policy details by public ID.
/// </summary>
[RequirePermission(new[] { "specs:read" })]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderPolicyByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderPolicyPublicId,
    long UserId
) : IQuery<Contracts.Dtos.HeaderPolicyDetailDto>, IProjectScoped;
