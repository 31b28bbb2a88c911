/*
 * Seeds two default alert policies for a project, each with two typed rules, the first time it is
 * asked. EnsureDefaultPoliciesAsync first queries for any live default policy in the project and
 * stops if it finds one. Otherwise it builds the policies in memory, stamps every policy and rule
 * with the creating user, stages them on the injected MonitoringDbContext and saves once. A save
 * failure reporting a duplicate is logged as a lost race rather than rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public class AlertPolicySeederService : IAlertPolicySeederService
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ILogger<AlertPolicySeederService> _logger;

    public AlertPolicySeederService(
        MonitoringDbContext dbContext,
        ILogger<AlertPolicySeederService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Calling this again after a successful run finds the saved defaults and returns without
    /// writing anything.
    /// </summary>
    public async Task EnsureDefaultPoliciesAsync(
        long organizationId,
        long projectId,
        long userId,
        CancellationToken ct = default)
    {
        // Check if default policies already exist for this project
        var hasExisting = await _dbContext.AlertPolicies
            .AnyAsync(p => p.ProjectId == projectId && p.IsDefault && !p.IsDeleted, ct);

        // Any one non-deleted default policy is enough to skip seeding, so a project holding only
        // one of the two defaults gets neither recreated.
        if (hasExisting)
            return;

        _logger.LogInformation(
            "Creating default alert policies for project {ProjectId}",
            projectId);

        // Create "Critical Alerts" policy
        var criticalPolicy = AlertPolicy.CreateDefault(
            organizationId,
            projectId,
            name: "Critical Alerts",
            description: "Alerts for critical issues: downtime and schema drift errors. Triggers on consecutive failures and breaking schema changes.");
        // Each policy and each rule is stamped with userId through SetCreated before it is
        // attached or staged.
        criticalPolicy.SetCreated(userId);

        // Critical policy rules
        var downtimeRule = AlertPolicyRule.Create(
            alertPolicyId: 0, // Will be set after policy is saved
            alertType: MonitorAlertType.Downtime,
            conditionJson: """{"consecutiveFailures": 3}""",
            cooldownMinutes: 5);
        downtimeRule.SetCreated(userId);
        // The rule is handed to the policy through AddRule and is never added to the context
        // directly, so it reaches the database only by way of its policy.
        criticalPolicy.AddRule(downtimeRule);

        var schemaDriftRule = AlertPolicyRule.Create(
            alertPolicyId: 0,
            alertType: MonitorAlertType.SchemaDrift,
            conditionJson: """{"minSeverity": "error"}""",
            cooldownMinutes: 60);
        schemaDriftRule.SetCreated(userId);
        criticalPolicy.AddRule(schemaDriftRule);

        // Create "Warning Alerts" policy  
        var warningPolicy = AlertPolicy.CreateDefault(
            organizationId,
            projectId,
            name: "Warning Alerts",
            description: "Alerts for degraded performance: high latency and elevated error rates. Uses larger evaluation windows for stability.");
        warningPolicy.SetCreated(userId);

        // Warning policy rules
        var latencyRule = AlertPolicyRule.Create(
            alertPolicyId: 0,
            alertType: MonitorAlertType.LatencyThreshold,
            conditionJson: """{"thresholdMs": 2000, "windowChecks": 5}""",
            cooldownMinutes: 30);
        latencyRule.SetCreated(userId);
        warningPolicy.AddRule(latencyRule);

        var errorRateRule = AlertPolicyRule.Create(
            alertPolicyId: 0,
            alertType: MonitorAlertType.ErrorRate,
            conditionJson: """{"thresholdPercent": 50, "windowChecks": 10}""",
            cooldownMinutes: 15);
        errorRateRule.SetCreated(userId);
        warningPolicy.AddRule(errorRateRule);

        // Both policies are staged together and are written only by the single SaveChangesAsync
        // call below.
        _dbContext.AlertPolicies.AddRange(criticalPolicy, warningPolicy);
        
        // Only a DbUpdateException whose inner message contains "duplicate" in any letter case is
        // swallowed. Any other failure, including cancellation through ct, propagates to the
        // caller.
        try
        {
            await _dbContext.SaveChangesAsync(ct);
            
            _logger.LogInformation(
                "Default alert policies created for project {ProjectId}: 'Critical Alerts', 'Warning Alerts'",
                projectId);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Race condition: another request created the policy between check and insert
            _logger.LogWarning(
                "Default alert policies already exist for project {ProjectId} (race condition handled)",
                projectId);
        }
    }
}
