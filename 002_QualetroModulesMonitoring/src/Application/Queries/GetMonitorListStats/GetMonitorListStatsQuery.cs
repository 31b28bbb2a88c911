/*
 * A read-only query for the monitor list statistics of one project within an organization,
 * answered with a MonitorListStatsDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitorListStats;

/// <summary>
/// Access is checked on the project named directly by ProjectPublicId, not resolved through a
/// monitor.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMonitorListStatsQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<MonitorListStatsDto>, IProjectScoped;
