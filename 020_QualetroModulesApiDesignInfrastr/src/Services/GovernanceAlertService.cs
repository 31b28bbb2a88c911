/*
 * Turns a governance snapshot for one API specification into stored alerts for an organization.
 * The entry method loads the organization's config, creating and saving a default one if none
 * exists, and loads that spec's unresolved alerts. It then runs each threshold check in turn, and
 * each check adds at most one alert per type through a shared duplicate-checking helper. Finally
 * it resolves existing alerts whose condition has cleared and saves once. The unresolved and new
 * alert lists are the in-memory state every check shares, and the config must be loaded first
 * because several thresholds come from it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class GovernanceAlertService : IGovernanceAlertService
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ILogger<GovernanceAlertService> _logger;

    public GovernanceAlertService(ApiDesignDbContext dbContext, ILogger<GovernanceAlertService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task EvaluateAndCreateAlertsAsync(GovernanceSnapshot snapshot, long organizationId,
        CancellationToken cancellationToken = default)
    {
        var config = await _dbContext.OrgGovernanceConfigs
            .FirstOrDefaultAsync(c => c.OrganizationId == organizationId, cancellationToken);

        // The default config is saved in its own call before any alert work, so it stays stored
        // even if the later save fails.
        if (config == null)
        {
            // Auto-create default config if none exists
            config = OrgGovernanceConfig.CreateDefault(organizationId);
            _dbContext.OrgGovernanceConfigs.Add(config);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // Load existing unresolved alerts for this API spec
        var unresolvedAlerts = await _dbContext.GovernanceAlerts
            .Where(a => a.ApiSpecificationId == snapshot.ApiSpecificationId &&
                        a.OrganizationId == organizationId &&
                        a.ResolvedAt == null)
            .ToListAsync(cancellationToken);

        // Collects alerts found in this pass; they reach the context only after every check has
        // run.
        var newAlerts = new List<GovernanceAlert>();

        // 1. Overall score below threshold
        EvaluateScoreThreshold(snapshot, config, organizationId, unresolvedAlerts, newAlerts);

        // 2. Documentation coverage below minimum
        EvaluateDocCoverage(snapshot, config, organizationId, unresolvedAlerts, newAlerts);

        // 3. Security score below threshold
        EvaluateSecurityScore(snapshot, organizationId, unresolvedAlerts, newAlerts);

        // 4. Style guide violations
        EvaluateStyleGuideCompliance(snapshot, organizationId, unresolvedAlerts, newAlerts);

        // 5. Breaking changes detected spike
        EvaluateBreakingChangeSpike(snapshot, config, organizationId, unresolvedAlerts, newAlerts);

        // 6. Auto-resolve improved alerts
        AutoResolveImprovedAlerts(snapshot, config, unresolvedAlerts);

        if (newAlerts.Count > 0)
        {
            _dbContext.GovernanceAlerts.AddRange(newAlerts);
            _logger.LogInformation("Created {Count} governance alert(s) for spec {SpecId}",
                newAlerts.Count, snapshot.ApiSpecificationId);
        }

        // This save runs even when no alert was created, so resolutions made in
        // AutoResolveImprovedAlerts on tracked entities are still persisted.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private static void EvaluateScoreThreshold(GovernanceSnapshot snapshot, OrgGovernanceConfig config,
        long organizationId, List<GovernanceAlert> unresolvedAlerts, List<GovernanceAlert> newAlerts)
    {
        // The fixed cut at 50 gives Critical no matter what the config says; between 50 and
        // MinQualityScore gives Warning. With MinQualityScore 70, a score of 45 is Critical, 60 is
        // Warning and 75 raises nothing. Because duplicates are matched by type only, an
        // unresolved Warning of this type stops a new Critical one.
        if (snapshot.OverallScore < 50)
        {
            TryCreateAlert(
                GovernanceAlertType.ScoreBelowThreshold,
                AlertSeverity.Critical,
                snapshot.ApiSpecificationId, organizationId,
                $"API quality score dropped to {snapshot.OverallScore}/100 (critical threshold: 50)",
                unresolvedAlerts, newAlerts);
        }
        else if (snapshot.OverallScore < config.MinQualityScore)
        {
            TryCreateAlert(
                GovernanceAlertType.ScoreBelowThreshold,
                AlertSeverity.Warning,
                snapshot.ApiSpecificationId, organizationId,
                $"API quality score {snapshot.OverallScore}/100 is below threshold of {config.MinQualityScore}",
                unresolvedAlerts, newAlerts);
        }
    }

    private static void EvaluateDocCoverage(GovernanceSnapshot snapshot, OrgGovernanceConfig config,
        long organizationId, List<GovernanceAlert> unresolvedAlerts, List<GovernanceAlert> newAlerts)
    {
        // Unlike the quality check, this threshold comes only from config and always yields
        // Warning.
        if (snapshot.DocumentationScore < config.MinDocCoverage)
        {
            TryCreateAlert(
                GovernanceAlertType.LowDocCoverage,
                AlertSeverity.Warning,
                snapshot.ApiSpecificationId, organizationId,
                $"Documentation coverage {snapshot.DocumentationScore}% is below minimum of {config.MinDocCoverage}%",
                unresolvedAlerts, newAlerts);
        }
    }

    private static void EvaluateSecurityScore(GovernanceSnapshot snapshot, long organizationId,
        List<GovernanceAlert> unresolvedAlerts, List<GovernanceAlert> newAlerts)
    {
        // The threshold is fixed at 50 rather than read from config, and the severity is Warning
        // even though the message says critically low.
        if (snapshot.SecurityScore < 50)
        {
            TryCreateAlert(
                GovernanceAlertType.SecurityViolation,
                AlertSeverity.Warning,
                snapshot.ApiSpecificationId, organizationId,
                $"Security score {snapshot.SecurityScore}/100 is critically low",
                unresolvedAlerts, newAlerts);
        }
    }

    private static void EvaluateStyleGuideCompliance(GovernanceSnapshot snapshot, long organizationId,
        List<GovernanceAlert> unresolvedAlerts, List<GovernanceAlert> newAlerts)
    {
        if (snapshot.StyleGuideScore < 50)
        {
            TryCreateAlert(
                GovernanceAlertType.StyleGuideNonCompliant,
                AlertSeverity.Warning,
                snapshot.ApiSpecificationId, organizationId,
                $"Style guide compliance {snapshot.StyleGuideScore}% is below 50%",
                unresolvedAlerts, newAlerts);
        }
    }

    private static void EvaluateBreakingChangeSpike(GovernanceSnapshot snapshot, OrgGovernanceConfig config,
        long organizationId, List<GovernanceAlert> unresolvedAlerts, List<GovernanceAlert> newAlerts)
    {
        // When the config turns breaking-change alerts off, no alert of this type is created at
        // all.
        if (!config.AlertOnBreakingChanges) return;

        // Strictly more than 3, so 4 breaking changes raise an alert and 3 do not.
        if (snapshot.BreakingChangeCount > 3)
        {
            TryCreateAlert(
                GovernanceAlertType.BreakingChangeSpike,
                AlertSeverity.Warning,
                snapshot.ApiSpecificationId, organizationId,
                $"{snapshot.BreakingChangeCount} breaking changes detected in this version",
                unresolvedAlerts, newAlerts);
        }
    }

    /// <summary>
    /// When new metrics resolve the conditions that triggered unresolved alerts, automatically resolve them.
    /// </summary>
    private static void AutoResolveImprovedAlerts(GovernanceSnapshot snapshot, OrgGovernanceConfig config,
        List<GovernanceAlert> unresolvedAlerts)
    {
        // Resolution uses the same thresholds that create warnings. With MinQualityScore 70, a
        // score of 72 resolves a ScoreBelowThreshold alert, while 60 leaves it open.
        // BreakingChangeSpike falls to the default arm, so it is never resolved here.
        foreach (var alert in unresolvedAlerts.Where(a => !a.IsResolved))
        {
            var shouldResolve = alert.AlertType switch
            {
                GovernanceAlertType.ScoreBelowThreshold =>
                    snapshot.OverallScore >= config.MinQualityScore,
                GovernanceAlertType.LowDocCoverage =>
                    snapshot.DocumentationScore >= config.MinDocCoverage,
                GovernanceAlertType.SecurityViolation =>
                    snapshot.SecurityScore >= 50,
                GovernanceAlertType.StyleGuideNonCompliant =>
                    snapshot.StyleGuideScore >= 50,
                _ => false
            };

            if (shouldResolve)
            {
                // This only changes the tracked entity in memory; the caller's final
                // SaveChangesAsync writes it.
                alert.Resolve(0);
            }
        }
    }

    private static void TryCreateAlert(
        GovernanceAlertType alertType, AlertSeverity severity,
        long specId, long orgId, string message,
        List<GovernanceAlert> unresolvedAlerts, List<GovernanceAlert> newAlerts)
    {
        // Don't create duplicate unresolved alerts of the same type
        var exists = unresolvedAlerts.Any(a => a.AlertType == alertType && a.ApiSpecificationId == specId && !a.IsResolved);
        if (exists) return;

        // Don't create duplicates within the same batch
        var newExists = newAlerts.Any(a => a.AlertType == alertType && a.ApiSpecificationId == specId);
        if (newExists) return;

        // The new alert is only added to the list here; the entry method hands the list to the
        // context.
        newAlerts.Add(GovernanceAlert.Create(alertType, severity, specId, orgId, message));
    }
}
