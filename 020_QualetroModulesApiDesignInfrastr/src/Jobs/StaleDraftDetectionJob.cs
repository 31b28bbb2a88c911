/*
 * Scans each organization that owns a non-deleted project and adds informational stale-draft
 * governance alerts for API specifications whose versions with status value zero have gone
 * unmodified past the organization's threshold. ExecuteAsync gathers organization ids from the
 * projects context and calls DetectStaleDraftsForOrgAsync once per organization. That method
 * narrows projects to specifications to versions, checks them against open stale-draft alerts, and
 * saves only new alerts. Only the ApiDesign context is written to.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Per-organization failures are caught below, so a Hangfire retry here mainly covers a failure
/// while loading the organization ids.
/// </summary>
[AutomaticRetry(Attempts = 1)]
public sealed class StaleDraftDetectionJob
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<StaleDraftDetectionJob> _logger;

    public StaleDraftDetectionJob(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ILogger<StaleDraftDetectionJob> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting stale draft detection job");

        var orgIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => p.OrganizationId)
            .Distinct()
            .ToListAsync(cancellationToken);

        foreach (var orgId in orgIds)
        {
            try
            {
                await DetectStaleDraftsForOrgAsync(orgId, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error detecting stale drafts for org {OrgId}", orgId);
                // Detaches whatever the failed organization left tracked, such as alerts added
                // before SaveChangesAsync threw, so the next organization's save does not try to
                // write them again.
                _dbContext.ChangeTracker.Clear();
            }
        }

        _logger.LogInformation("Stale draft detection job completed");
    }

    private async Task DetectStaleDraftsForOrgAsync(long orgId, CancellationToken cancellationToken)
    {
        var config = await _dbContext.OrgGovernanceConfigs
            .FirstOrDefaultAsync(c => c.OrganizationId == orgId, cancellationToken);
        // Without a config row the threshold is 30 days, so a run at day 100 uses a cutoff of day
        // 70.
        var staleDraftDays = config?.StaleDraftDays ?? 30;
        var cutoffDate = DateTime.UtcNow.AddDays(-staleDraftDays);

        var projectIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // Returning early skips the specification and version queries when the organization has
        // nothing to scan.
        if (projectIds.Count == 0) return;

        var specIds = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

        if (specIds.Count == 0) return;

        // A version counts from ModifiedAt, or from CreatedAt if it was never modified. The strict
        // less-than leaves a version stamped exactly at the cutoff out.
        var staleDrafts = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId)
                        && (int)v.Status == 0
                        && !v.IsDeleted
                        && (v.ModifiedAt ?? v.CreatedAt) < cutoffDate)
            .Select(v => new { v.ApiSpecificationId, v.VersionNumber, ModifiedAt = v.ModifiedAt ?? v.CreatedAt })
            .ToListAsync(cancellationToken);

        // These alerts are tracked and loaded once per organization. The match below is by
        // specification, not version, so one open alert covers every stale version of that
        // specification.
        var existingAlerts = await _dbContext.GovernanceAlerts
            .Where(a => a.OrganizationId == orgId
                         && (int)a.AlertType == (int)GovernanceAlertType.StaleDraft
                         && a.ResolvedAt == null)
            .ToListAsync(cancellationToken);

        var newAlerts = new List<GovernanceAlert>();

        foreach (var draft in staleDrafts)
        {
            var alertExists = existingAlerts.Any(a =>
                a.AlertType == GovernanceAlertType.StaleDraft
                && a.ApiSpecificationId == draft.ApiSpecificationId);

            if (!alertExists)
            {
                // The fractional part is dropped, so 45.9 days reads as 45.
                var daysStale = (int)(DateTime.UtcNow - draft.ModifiedAt).TotalDays;
                newAlerts.Add(GovernanceAlert.Create(
                    GovernanceAlertType.StaleDraft,
                    AlertSeverity.Info,
                    draft.ApiSpecificationId,
                    orgId,
                    $"Draft version '{draft.VersionNumber}' unchanged for {daysStale} days"));
            }
        }

        // SaveChangesAsync is called only when this organization produced at least one alert.
        if (newAlerts.Count > 0)
        {
            _dbContext.GovernanceAlerts.AddRange(newAlerts);
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Created {Count} stale draft alert(s) for org {OrgId}", newAlerts.Count, orgId);
        }
    }
}
