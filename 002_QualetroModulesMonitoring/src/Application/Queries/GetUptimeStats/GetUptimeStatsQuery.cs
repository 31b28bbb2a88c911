/*
 * Query for uptime statistics of one monitor, identified by its public id within an organization,
 * answered with an UptimeStatsDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetUptimeStats;

[RequirePermission("monitoring:read")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, nameof(MonitorPublicId))]
public record GetUptimeStatsQuery(
    long OrganizationId,
    Guid MonitorPublicId) : IQuery<UptimeStatsDto>;
