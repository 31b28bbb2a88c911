using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponses;

/// <summary>
/// Query to get all shared responses for a project
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSharedResponsesQuery(
    long OrganizationId,
    Guid ProjectPublicId) : IQuery<SharedResponseListDto>, IProjectScoped;
