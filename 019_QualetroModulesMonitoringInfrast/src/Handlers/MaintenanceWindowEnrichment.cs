/*
 * Turns maintenance window entities into DTOs by replacing internal monitor, environment and API
 * spec ids with public ids and names. For each kind of reference it gathers the distinct ids and
 * loads them in one batched lookup, which is skipped when the list is empty. It then maps every
 * window through plain dictionary lookups, so no query runs per window. Monitors come from the
 * monitoring context, environments from the projects context, and specs through the API design
 * module. The caller supplies utcNow, which decides each window's active flag.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

internal static class MaintenanceWindowEnrichment
{
    public static async Task<List<MaintenanceWindowDto>> EnrichWindowDtosAsync(
        this List<MaintenanceWindow> windows,
        DateTime utcNow,
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule,
        CancellationToken ct)
    {
        // Distinct keeps the IN list short. The Count check below avoids a database round trip
        // when no window targets a monitor.
        var monitorIds = windows.Where(w => w.MonitorId.HasValue).Select(w => w.MonitorId!.Value).Distinct().ToList();
        var monitorLookup = monitorIds.Count > 0
            ? await dbContext.Monitors.AsNoTracking()
                .Where(m => monitorIds.Contains(m.Id))
                .ToDictionaryAsync(m => m.Id, m => m.PublicId, ct)
            : new Dictionary<long, Guid>();

        var envIds = windows.Where(w => w.EnvironmentId.HasValue).Select(w => w.EnvironmentId!.Value).Distinct().ToList();
        // Environments live in the projects context. Each id maps to a tuple of public id and
        // name, so one lookup fills two DTO fields.
        var envLookup = envIds.Count > 0
            ? await projectsDbContext.Environments.AsNoTracking()
                .Where(e => envIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => (e.PublicId, e.Name), ct)
            : new Dictionary<long, (Guid PublicId, string Name)>();

        var specIds = windows.Where(w => w.ApiSpecId.HasValue).Select(w => w.ApiSpecId!.Value).Distinct().ToList();
        // Spec details come through the API design module interface rather than a database
        // context, and the ids are batched in the same way.
        var specLookup = specIds.Count > 0
            ? await apiDesignModule.GetSpecInfoByIdsAsync(specIds, ct)
            : new Dictionary<long, Qualetro.Modules.ApiDesign.Contracts.Dtos.SpecBasicInfoDto>();

        return windows.Select(w =>
        {
            // If a window points to a row the lookup did not return, the public id stays null
            // rather than throwing. Environment and spec references below follow the same rule.
            Guid? monitorPublicId = w.MonitorId.HasValue && monitorLookup.TryGetValue(w.MonitorId.Value, out var mpid) ? mpid : null;

            Guid? envPublicId = null;
            string? envName = null;
            if (w.EnvironmentId.HasValue && envLookup.TryGetValue(w.EnvironmentId.Value, out var env))
            {
                envPublicId = env.PublicId;
                envName = env.Name;
            }

            Guid? apiSpecPublicId = null;
            string? apiSpecName = null;
            if (w.ApiSpecId.HasValue && specLookup.TryGetValue(w.ApiSpecId.Value, out var spec))
            {
                apiSpecPublicId = spec.PublicId;
                apiSpecName = spec.Name;
            }

            // Scope is sent as its enum name run through the camelCase policy. Activity is
            // computed against the given utcNow, with CronHelper.IsWithinOccurrence passed in as
            // the occurrence check, so all windows in one call are judged at the same instant.
            return new MaintenanceWindowDto(
                w.PublicId,
                JsonNamingPolicy.CamelCase.ConvertName(w.Scope.ToString()),
                monitorPublicId,
                envPublicId,
                envName,
                apiSpecPublicId,
                apiSpecName,
                w.Title,
                w.StartsAt,
                w.EndsAt,
                w.IsActive(utcNow, CronHelper.IsWithinOccurrence),
                w.CreatedAt,
                w.IsRecurring,
                w.CronExpression,
                w.DurationMinutes);
        }).ToList();
    }
}
