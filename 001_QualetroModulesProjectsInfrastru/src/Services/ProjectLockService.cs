using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Keeps an organization's unlocked projects within its plan's project cap: the oldest projects
/// (by creation, then id) up to the cap stay or become unlocked, every later one is locked
/// (read-only) with the given reason. Soft-deleted projects do not count.
/// </summary>
public class ProjectLockService : IProjectLockService
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IBillingModule _billingModule;
    private readonly ILogger<ProjectLockService> _logger;

    public ProjectLockService(
        ProjectsDbContext dbContext,
        IBillingModule billingModule,
        ILogger<ProjectLockService> logger)
    {
        _dbContext = dbContext;
        _billingModule = billingModule;
        _logger = logger;
    }

    public Task ReconcileLocksForTierAsync(
        long organizationId,
        PlanTier newTier,
        string reason,
        CancellationToken ct = default)
    {
        var maxProjects = _billingModule.GetPlanForTier(newTier).Limits.MaxProjects;
        return ReconcileAsync(organizationId, maxProjects, reason, ct);
    }

    public async Task ReconcileLocksToEffectiveTierAsync(
        long organizationId,
        string reason,
        CancellationToken ct = default)
    {
        var plan = await _billingModule.GetEffectiveTierAsync(organizationId, ct);
        await ReconcileAsync(organizationId, plan.Limits.MaxProjects, reason, ct);
    }

    private async Task ReconcileAsync(long organizationId, int maxProjects, string reason, CancellationToken ct)
    {
        // Background event handlers run without a tenant, so the organization is named explicitly.
        var projects = await _dbContext.Projects
            .IgnoreQueryFilters()
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
            .OrderBy(p => p.CreatedAt)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);

        var locked = 0;
        var unlocked = 0;
        for (var i = 0; i < projects.Count; i++)
        {
            var project = projects[i];
            var withinCap = i < Math.Max(0, maxProjects);
            if (withinCap && project.IsLocked)
            {
                project.Unlock();
                unlocked++;
            }
            else if (!withinCap && !project.IsLocked)
            {
                project.Lock(reason);
                locked++;
            }
        }

        if (locked + unlocked == 0)
            return;

        await _dbContext.SaveChangesAsync(ct);
        _logger.LogInformation(
            "Reconciled project locks for org {OrgId} ({Reason}): cap {MaxProjects}, locked {Locked}, unlocked {Unlocked}",
            organizationId, reason, maxProjects, locked, unlocked);
    }
}
