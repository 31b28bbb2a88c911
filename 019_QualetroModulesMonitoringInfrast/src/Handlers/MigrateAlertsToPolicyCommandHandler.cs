/*
 * Converts a project's enabled per-monitor alert rules into shared alert policies. It resolves the
 * project within the organization, loads the project's non-deleted monitors and their enabled
 * alerts, and groups monitors whose alert sets produce the same fingerprint string. Each group
 * gets one policy with copies of the first monitor's rules, plus one assignment for each monitor
 * in the group, and every migrated monitor has its custom alerts disabled. Everything is written
 * by a single SaveChangesAsync at the end, so policy ids do not exist while assignments are built.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Application.Commands.MigrateAlertsToPolicy;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class MigrateAlertsToPolicyCommandHandler : ICommandHandler<MigrateAlertsToPolicyCommand, MigrateAlertsToPolicyResult>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<MigrateAlertsToPolicyCommandHandler> _logger;

    public MigrateAlertsToPolicyCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ILogger<MigrateAlertsToPolicyCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task<MigrateAlertsToPolicyResult> Handle(MigrateAlertsToPolicyCommand request, CancellationToken cancellationToken)
    {
        // Maps the public project id to the internal id, scoped to the requesting organization.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // These monitors are tracked, not AsNoTracking, because DisableCustomAlerts and
        // SetModified below must be saved.
        var monitors = await _dbContext.Monitors
            .Where(m => m.ProjectId == projectId && m.OrganizationId == request.OrganizationId && !m.IsDeleted)
            .ToListAsync(cancellationToken);

        var monitorIds = monitors.Select(m => m.Id).ToList();

        // Only enabled alerts are migrated. A monitor with none forms no group, gets no policy and
        // keeps its settings.
        var alertsWithCustomRules = await _dbContext.MonitorAlerts
            .Where(a => monitorIds.Contains(a.MonitorId) && a.IsEnabled)
            .ToListAsync(cancellationToken);

        // Returns all zeros without saving anything.
        if (alertsWithCustomRules.Count == 0)
        {
            return new MigrateAlertsToPolicyResult(0, 0, 0);
        }

        var alertsByMonitor = alertsWithCustomRules
            .GroupBy(a => a.MonitorId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var groups = new Dictionary<string, List<long>>();

        foreach (var (monitorId, monitorAlerts) in alertsByMonitor)
        {
            // Ordering by AlertType lets monitors with the same rules in a different order still
            // match. ConditionJson is compared as raw text. Example: two monitors that each have
            // one alert of type T, condition {"x":1} and cooldown 5 both yield T:{"x":1}:5 and
            // share one policy.
            var fingerprint = string.Join("|", monitorAlerts
                .OrderBy(a => a.AlertType)
                .Select(a => $"{a.AlertType}:{a.ConditionJson}:{a.CooldownMinutes}"));

            if (!groups.ContainsKey(fingerprint))
            {
                groups[fingerprint] = new List<long>();
            }

            groups[fingerprint].Add(monitorId);
        }

        var policiesCreated = 0;
        var monitorsMigrated = 0;
        var rulesConverted = 0;

        foreach (var (fingerprint, migrationMonitorIds) in groups)
        {
            // Every monitor in a group has the same fingerprint, so the first monitor's alerts
            // stand for the whole group.
            var firstAlerts = alertsByMonitor[migrationMonitorIds[0]];

            // A single-monitor group names its policy after that monitor. A larger group names it
            // by count, for example "Migrated Policy (shared by 3 monitors)".
            var policyName = migrationMonitorIds.Count > 1
                ? $"Migrated Policy (shared by {migrationMonitorIds.Count} monitors)"
                : $"Migrated Policy ({monitors.First(m => m.Id == migrationMonitorIds[0]).Name})";

            var policy = AlertPolicy.Create(
                request.OrganizationId,
                projectId,
                policyName,
                "Auto-migrated from per-monitor alert rules.");
            policy.SetCreated(request.UserId);

            foreach (var alert in firstAlerts)
            {
                var rule = AlertPolicyRule.Create(
                    0,
                    alert.AlertType,
                    alert.ConditionJson,
                    alert.CooldownMinutes);
                rule.SetCreated(request.UserId);
                policy.AddRule(rule);
                // Rules are counted once per policy, not per monitor. A group of three monitors
                // sharing two rules adds 2 here and 3 to monitorsMigrated.
                rulesConverted++;
            }

            _dbContext.AlertPolicies.Add(policy);
            policiesCreated++;

            foreach (var monitorId in migrationMonitorIds)
            {
                // policy.Id is still 0 here, so the assignment is linked to the policy itself and the
                // save fills in its AlertPolicyId.
                var assignment = AlertPolicyAssignment.CreateForMonitor(request.OrganizationId, policy.Id, monitorId);
                assignment.SetCreated(request.UserId);
                _dbContext.AlertPolicyAssignments.Add(assignment);
                // Setting the Policy navigation on the tracked entry is what makes the foreign key
                // fill in when the policy is inserted.
                _dbContext.Entry(assignment).Reference(a => a.Policy).CurrentValue = policy;

                var monitor = monitors.First(m => m.Id == monitorId);
                // The monitor's custom alerts are turned off so it relies on the new policy.
                monitor.DisableCustomAlerts();
                monitor.SetModified(request.UserId);

                monitorsMigrated++;
            }
        }

        // Policies, rules, assignments and monitor changes go out in one save. In EF Core, a
        // single SaveChanges runs in one transaction on relational providers.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Alert migration completed for project {ProjectId}: {Monitors} monitors, {Policies} policies, {Rules} rules",
            projectId, monitorsMigrated, policiesCreated, rulesConverted);

        return new MigrateAlertsToPolicyResult(monitorsMigrated, policiesCreated, rulesConverted);
    }
}
