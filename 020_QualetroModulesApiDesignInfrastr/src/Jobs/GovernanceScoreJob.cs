/*
 * Computes governance snapshots for every organization that has a non-deleted project, then
 * evaluates alert rules against them. For each organization it loads the project ids, then the
 * non-deleted API specifications in those projects, and asks the calculator for one snapshot per
 * spec. It saves the whole batch with a single SaveChanges call and only then runs alert
 * evaluation on each saved snapshot. Failures are contained at three levels: one spec's
 * calculation, one snapshot's alert evaluation, and a whole organization. Each is logged and
 * skipped so the outer loop keeps going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Background job that calculates governance scores for all organizations' spec fleets.
/// Discovers all organizations from the projects table, queries specs per org,
/// calculates and persists GovernanceSnapshot rows, and evaluates alert rules.
/// </summary>
[AutomaticRetry(Attempts = 1)]
public sealed class GovernanceScoreJob
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IGovernanceScoreCalculator _calculator;
    private readonly IGovernanceAlertService _alertService;
    private readonly ILogger<GovernanceScoreJob> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GovernanceScoreJob"/> class.
    /// </summary>
    public GovernanceScoreJob(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IGovernanceScoreCalculator calculator,
        IGovernanceAlertService alertService,
        ILogger<GovernanceScoreJob> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _calculator = calculator;
        _alertService = alertService;
        _logger = logger;
    }

    /// <summary>
    /// Executes the governance score calculation job.
    /// Discovers all organizations from the projects table,
    /// queries specs per org, calculates and persists snapshots, and evaluates alert rules.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting governance score calculation job");

        // Discover all distinct organizations from projects table
        var orgIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => p.OrganizationId)
            .Distinct()
            .ToListAsync(cancellationToken);

        // Counts only snapshots whose alert evaluation succeeded. For example, 10 specs with 2
        // calculation failures and 1 alert failure gives 7.
        var totalSpecs = 0;

        foreach (var orgId in orgIds)
        {
            try
            {
                // Get all non-deleted specs across all projects in this org
                var orgProjectIds = await _projectsDbContext.Projects
                    .AsNoTracking()
                    .Where(p => p.OrganizationId == orgId && !p.IsDeleted)
                    .Select(p => p.Id)
                    .ToListAsync(cancellationToken);

                // Projects live in a separate DbContext, so their ids are loaded first and passed
                // in as a list filter instead of being joined.
                var specIds = await _dbContext.ApiSpecifications
                    .AsNoTracking()
                    .Where(s => orgProjectIds.Contains(s.ProjectId) && !s.IsDeleted)
                    .Select(s => s.Id)
                    .ToListAsync(cancellationToken);

                var orgSnapshots = new List<GovernanceSnapshot>();

                foreach (var specId in specIds)
                {
                    // A spec that fails to calculate is logged and left out of the batch, and the
                    // remaining specs are still scored.
                    try
                    {
                        var snapshot = await _calculator.CalculateAsync(specId, organizationId: orgId, cancellationToken: cancellationToken);
                        orgSnapshots.Add(snapshot);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to calculate governance score for spec {SpecId}", specId);
                    }
                }

                // Persist snapshots
                if (orgSnapshots.Count > 0)
                {
                    // All snapshots for the organization are inserted in one SaveChanges call, so
                    // either the whole batch is stored or none of it is.
                    _dbContext.GovernanceSnapshots.AddRange(orgSnapshots);
                    try
                    {
                        await _dbContext.SaveChangesAsync(cancellationToken);
                    }
                    catch
                    {
                        // The same context is reused for later organizations. Without detaching,
                        // the failed Added entities would be inserted again by the next
                        // organization's SaveChanges.
                        foreach (var pending in orgSnapshots)
                        {
                            _dbContext.Entry(pending).State = EntityState.Detached;
                        }

                        // The rethrow reaches the organization-level catch, so alert evaluation is
                        // skipped for an organization whose snapshots were not saved.
                        throw;
                    }
                }

                // Evaluate alert rules for each snapshot
                foreach (var snapshot in orgSnapshots)
                {
                    try
                    {
                        // Runs only after the snapshots have been persisted, so the alert service
                        // receives saved snapshots.
                        await _alertService.EvaluateAndCreateAlertsAsync(snapshot, organizationId: orgId, cancellationToken);
                        totalSpecs++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Failed to evaluate governance alerts for spec {SpecId}",
                            snapshot.ApiSpecificationId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers query or save failures for one organization. Snapshots already saved for
                // earlier organizations are kept.
                _logger.LogError(ex, "Failed to process governance scores for org {OrgId}", orgId);
            }
        }

        _logger.LogInformation("Governance score calculation job completed for {Count} specs", totalSpecs);
    }
}
