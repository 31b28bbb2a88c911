/*
 * Runs after an API design spec is published. It resolves the spec and its optional version
 * through the ApiDesign module, loads the endpoints meant for monitoring, and drops any whose
 * method and path already match a non-deleted monitor in the project. The remaining endpoints go
 * to the provisioning service when the project's auto-create setting is true. Otherwise they are
 * announced through a published lifecycle event. Any exception is logged and rethrown, so the
 * retry attribute can run the job again.
 */
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Jobs;

/// <summary>
/// Background job that reacts to SpecPublished integration events to sync monitors.
/// Runs in the Monitoring module context, so it has DB + module access without
/// any Qualetro.Web.* dependency.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class SpecPublishedMonitorSyncJob
{
    /// <summary>
    /// Monitors and monitoring settings are read through this context, while environments come from
    /// the separate Projects context.
    /// </summary>
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IMonitorProvisioningService _provisioningService;
    private readonly IPublisher _publisher;
    private readonly ILogger<SpecPublishedMonitorSyncJob> _logger;

    public SpecPublishedMonitorSyncJob(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule,
        IMonitorProvisioningService provisioningService,
        IPublisher publisher,
        ILogger<SpecPublishedMonitorSyncJob> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
        _provisioningService = provisioningService;
        _publisher = publisher;
        _logger = logger;
    }

    /// <summary>
    /// Handles a published API design spec: emits an informational "new endpoints detected"
    /// monitoring event and, if the project has auto-create-on-publish enabled, creates
    /// monitors for unmonitored endpoints.
    /// </summary>
    public async Task ExecuteAsync(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid specPublicId,
        string specName,
        Guid? versionPublicId,
        string versionNumber,
        CancellationToken cancellationToken)
    {
        // Every failure below is logged with the spec name and then rethrown rather than
        // swallowed, so the job still fails and stays eligible for retry.
        try
        {
            var specId = await _apiDesignModule.GetSpecIdByPublicIdAsync(specPublicId, cancellationToken);
            // An unknown spec ends the job with a warning instead of an exception, so no retry is
            // triggered for it.
            if (specId is null)
            {
                _logger.LogWarning("Spec {SpecPublicId} not found, skipping monitor sync", specPublicId);
                return;
            }

            // With no version public id, this stays null and is passed as null both to the
            // endpoint query and later to the provisioning context.
            long? publishedVersionId = versionPublicId.HasValue
                ? await _apiDesignModule.GetSpecVersionIdByPublicIdAsync(versionPublicId.Value, cancellationToken)
                : null;

            var endpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(
                specId.Value, publishedVersionId, cancellationToken);

            if (endpoints.Count == 0)
            {
                _logger.LogDebug("Spec {SpecName} has no endpoints, skipping", specName);
                return;
            }

            // Find which endpoints already have monitors by (method, path) —
            // monitors.EndpointId points at a specific endpoint *version*, so the
            // same logical endpoint must be matched across versions by its path.
            var monitoredEndpointIds = await _dbContext.Monitors
                .AsNoTracking()
                .Where(m => m.ProjectId == projectId && m.EndpointId != null && !m.IsDeleted)
                .Select(m => m.EndpointId!.Value)
                .ToListAsync(cancellationToken);
            // Keys are built by EndpointPathKey, so they hold a lowercased method and the path as
            // given, such as "get /users".
            var monitoredPaths = new HashSet<string>();
            if (monitoredEndpointIds.Count > 0)
            {
                var specInfos = await _apiDesignModule.GetSpecInfoByEndpointIdsAsync(monitoredEndpointIds, cancellationToken);
                foreach (var info in specInfos.Values)
                    monitoredPaths.Add(EndpointPathKey(info.HttpMethod, info.Path));
            }

            // Suppose a monitor exists for GET /users on an older endpoint version, and the new
            // version has GET /users and POST /users. The key "get /users" matches, so only POST
            // /users is left. Path comparison is case-sensitive; only the method is lowercased.
            var unmonitored = endpoints
                .Where(ep => !monitoredPaths.Contains(EndpointPathKey(ep.Method, ep.Path)))
                .ToList();

            if (unmonitored.Count == 0)
            {
                _logger.LogDebug("All endpoints in {SpecName} are already monitored", specName);
                return;
            }

            // Load project settings to check auto-create toggle
            var settings = await _dbContext.MonitoringSettings
                .AsNoTracking()
                .Where(s => s.ProjectId == projectId)
                .Select(s => s.AutoCreateMonitorsOnSpecPublish)
                .FirstOrDefaultAsync(cancellationToken);

            // A project with no settings row yields the query's default value, which is not true,
            // so it takes the event branch just as a false setting does.
            if (settings == true)
            {
                await AutoCreateMonitorsAsync(organizationId, projectId, actorUserId, specName, versionNumber,
                    specId.Value, publishedVersionId, unmonitored, cancellationToken);
            }
            else
            {
                // A null version number is reported as "unknown", and a missing version public id
                // is sent as Guid.Empty.
                await _publisher.Publish(
                    MonitoringLifecycleEvent.NewEndpointsDetected(
                        organizationId, projectId, actorUserId, actorUserName,
                        unmonitored.Count, specName, versionNumber ?? "unknown",
                        specPublicId, versionPublicId ?? Guid.Empty),
                    cancellationToken);
                _logger.LogInformation(
                    "Detected {Count} unmonitored endpoints in {SpecName} v{Version}",
                    unmonitored.Count, specName, versionNumber);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling spec.published monitor sync for {SpecName}", specName);
            throw;
        }
    }

    /// <summary>
    /// Picks one environment with a base URL and builds a provisioning context from it and the
    /// project's monitoring defaults. It then hands every unmonitored endpoint to the provisioning
    /// service in a single call.
    /// </summary>
    private async Task AutoCreateMonitorsAsync(
        long organizationId, long projectId, long actorUserId,
        string specName, string versionNumber,
        long specId, long? publishedVersionId,
        IReadOnlyList<Modules.ApiDesign.Contracts.Dtos.EndpointMonitoringInfoDto> unmonitored,
        CancellationToken cancellationToken)
    {
        // Only environments whose base URL is neither null nor empty qualify, since a monitor
        // needs a target address.
        var environments = await _projectsDbContext.Environments
            .AsNoTracking()
            .Where(e => e.ProjectId == projectId && e.BaseUrl != null && e.BaseUrl != "")
            .Select(e => new { e.Id, e.BaseUrl, e.Type })
            .ToListAsync(cancellationToken);

        if (environments.Count == 0)
        {
            _logger.LogWarning(
                "Auto-create monitors is enabled for project {ProjectId} but no environment has a base URL; skipping",
                projectId);
            return;
        }

        // Prefer a "Production" environment, fall back to the first available
        var environment = environments.FirstOrDefault(e => e.Type == EnvironmentType.Production)
                          ?? environments[0];

        // This method is reached only after the caller read true from this project's settings row,
        // so the row is expected to exist. FirstAsync would throw if it did not, and the outer
        // catch would log and rethrow that.
        var settings = await _dbContext.MonitoringSettings
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId)
            .FirstAsync(cancellationToken);
        var basePath = await _apiDesignModule.GetSpecBasePathAsync(specId, cancellationToken);

        // The interval, timeout and schema mode come from the project's settings, and the version
        // id may be null when no version was given.
        var ctx = new MonitorProvisionContext(
            ProjectId: projectId,
            OrganizationId: organizationId,
            EnvironmentId: environment.Id,
            BaseUrl: environment.BaseUrl ?? "",
            SpecBasePath: basePath,
            SpecVersionId: publishedVersionId,
            DefaultIntervalSeconds: settings.DefaultCheckIntervalSeconds,
            DefaultTimeoutSeconds: settings.DefaultTimeoutSeconds,
            SchemaMode: settings.DefaultSchemaValidationMode,
            ActorUserId: actorUserId,
            UpdateExistingSchemaMode: false);

        var items = unmonitored.Select(ep => new MonitorProvisionItem(ep)).ToList();
        // The result reports created monitors as a collection and skipped ones as a count. Both
        // are only logged here.
        var result = await _provisioningService.ProvisionAsync(ctx, items, cancellationToken);

        _logger.LogInformation(
            "Auto-created {Created} monitors ({Skipped} skipped) for {SpecName} v{Version}",
            result.Created.Count, result.Skipped, specName, versionNumber);
    }

    /// <summary>
    /// Only the method is lowercased. A null method gives an empty prefix, so the key becomes "
    /// /users".
    /// </summary>
    private static string EndpointPathKey(string httpMethod, string path)
        => $"{httpMethod?.ToLowerInvariant()} {path}";
}
