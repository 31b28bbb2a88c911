/*
 * A read-only query for the monitoring sync status of one spec and environment pair inside a
 * project, answered with a MonitoringSyncStatusDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitoringSyncStatus;

/// <summary>
/// The attributes check access only against ProjectPublicId; SpecPublicId and EnvironmentPublicId
/// are not named in them.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMonitoringSyncStatusQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EnvironmentPublicId) : IQuery<MonitoringSyncStatusDto>, IProjectScoped;
