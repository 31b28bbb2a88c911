using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetScheduledPublishes;

/// <summary>
/// Lista publishes (agendados, executados, cancelados) de um Version.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetScheduledPublishesQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    bool IncludeExecuted = false,
    bool IncludeCancelled = false,
    int Skip = 0,
    int Take = 50) : IQuery<ScheduledPublishListDto>, IProjectScoped;
