using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponseUsedBy;

/// <summary>
/// Query to get all locations that use a shared response component
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSharedResponseUsedByQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedResponsePublicId) : IQuery<List<UsedByDto>>, IProjectScoped;
