using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetAlertHistory;

/// <summary>
/// Paginated alert history for one monitor.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, "MonitorPublicId")]
public record GetAlertHistoryQuery(
    long OrganizationId,
    Guid MonitorPublicId,
    int Skip = 0,
    int Take = 50)
    : IQuery<AlertHistoryListDto>;
