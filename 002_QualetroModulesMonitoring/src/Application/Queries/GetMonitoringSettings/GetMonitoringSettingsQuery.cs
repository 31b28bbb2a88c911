/*
 * A read-only query for one project's monitoring settings within an organization, answered with a
 * MonitoringSettingsDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitoringSettings;

/// <summary>
/// Callers need monitoring:read plus Viewer access to the project given by ProjectPublicId.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMonitoringSettingsQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<MonitoringSettingsDto>, IProjectScoped;
