/*
 * Builds one organization's platform health summary from three module databases and the security
 * module. Mock rules, enabled monitors, open incidents and documentation entries are each counted
 * with read-only queries filtered by the organization id. The security aggregate is then fetched,
 * and the four parts are packed into one OrgPlatformHealthDto. Each await finishes before the next
 * query starts, so no context runs two operations at once.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Dashboard.Application.Queries.GetOrgPlatformHealth;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using DocApp = Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Security.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public class GetOrgPlatformHealthQueryHandler
    : IQueryHandler<GetOrgPlatformHealthQuery, OrgPlatformHealthDto>
{
    private readonly MockServerDbContext _mockServerDbContext;
    private readonly MonitoringDbContext _monitoringDbContext;
    private readonly DocumentationDbContext _documentationDbContext;
    private readonly ISecurityModule _securityModule;

    public GetOrgPlatformHealthQueryHandler(
        MockServerDbContext mockServerDbContext,
        MonitoringDbContext monitoringDbContext,
        DocumentationDbContext documentationDbContext,
        ISecurityModule securityModule)
    {
        _mockServerDbContext = mockServerDbContext;
        _monitoringDbContext = monitoringDbContext;
        _documentationDbContext = documentationDbContext;
        _securityModule = securityModule;
    }

    public async Task<OrgPlatformHealthDto> Handle(
        GetOrgPlatformHealthQuery request, CancellationToken cancellationToken)
    {
        var orgId = request.OrganizationId;

        // ── Mock Coverage ─────────────────────────────────────────────────
        var mockRules = _mockServerDbContext.MockServers
            .AsNoTracking()
            .Where(m => m.OrganizationId == orgId && !m.IsDeleted)
            .SelectMany(m => m.Rules)
            .Where(r => !r.IsDeleted);

        // mockRules is a query that has not run yet, so each CountAsync sends its own count to the
        // database. Deleted servers and deleted rules are left out of both totals, so activeRules
        // never exceeds totalRules.
        var totalRules = await mockRules.CountAsync(cancellationToken);
        var activeRules = await mockRules.CountAsync(r => r.IsActive, cancellationToken);

        var mockCoverage = new OrgMockCoverageAggregateDto(totalRules, activeRules);

        // ── Monitoring ────────────────────────────────────────────────────
        var enabledMonitors = _monitoringDbContext.Monitors
            .AsNoTracking()
            .Where(m => m.OrganizationId == orgId && m.IsEnabled && !m.IsDeleted);

        var totalMonitors = await enabledMonitors.CountAsync(cancellationToken);
        const int MonitorStatusDown = 3; // MonitorStatusCode.Down
        // downCount reuses the enabled-monitor filter, so a monitor that is down but disabled or
        // deleted adds to neither count.
        var downCount = await enabledMonitors.CountAsync(
            m => (int)m.CurrentStatus == MonitorStatusDown, cancellationToken);

        const int IncidentStatusOpen = 0; // IncidentStatus.Open
        // Incidents are filtered only by organization and status, not by their monitor's enabled
        // or deleted flags, so open incidents of disabled monitors still count.
        var openIncidents = await _monitoringDbContext.Incidents
            .AsNoTracking()
            .CountAsync(
                i => i.OrganizationId == orgId && (int)i.Status == IncidentStatusOpen,
                cancellationToken);

        var monitoring = new OrgMonitoringAggregateDto(totalMonitors, downCount, openIncidents);

        // ── Doc Coverage ──────────────────────────────────────────────────
        var docs = await _documentationDbContext.Documentations
            .AsNoTracking()
            .Where(d => d.OrganizationId == orgId && !d.IsDeleted)
            .Select(d => d.Versions.Any(v =>
                v.Status == Documentation.Domain.Enums.DocVersionStatus.Published && !v.IsDeleted))
            .ToListAsync(cancellationToken);

        // docs holds one boolean per non-deleted documentation, true when it has a non-deleted
        // Published version; for example, [true, false, true] gives 3 total and 2 published.
        var totalDocs = docs.Count;
        var publishedDocs = docs.Count(hasPublished => hasPublished);

        // The third value is the unpublished count, 3 - 2 = 1 in that example. It cannot go
        // negative, because both counts come from the same list.
        var docCoverage = new OrgDocCoverageAggregateDto(totalDocs, publishedDocs, totalDocs - publishedDocs);

        // ── Security ──────────────────────────────────────────────────────
        var secAgg = await _securityModule.GetOrgSecurityAggregateAsync(orgId, cancellationToken);
        var security = new OrgSecurityAggregateDto(secAgg.AvgScore, secAgg.TotalCritical, secAgg.ProjectCount);

        // The arguments go in security, monitoring, doc, mock order, which must match the DTO's
        // positional constructor.
        return new OrgPlatformHealthDto(security, monitoring, docCoverage, mockCoverage);
    }
}
