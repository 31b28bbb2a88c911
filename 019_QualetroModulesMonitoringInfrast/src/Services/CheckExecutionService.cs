/*
 * Runs one scheduled HTTP check for a monitor and records its result. It resolves environment
 * variables into the URL, headers and body, then applies the environment's auth and sends the
 * request through the proxy with a read-only guard. It stores a MonitorCheck and updates the
 * monitor's running result before optional schema validation, which may store a second time. A
 * check that fails before any request is sent (unresolved variables or failed auth) ends after the
 * first save, as does a check judged "not deployed". Every other check then goes through incident
 * detection and alert evaluation, and the matching lifecycle events are published.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.Security;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Both database contexts and the monitor are shared across one ExecuteCheckAsync call, so the
/// monitor's state changes and the new check are saved together by each SaveChangesAsync.
/// </summary>
public class CheckExecutionService : ICheckExecutionService
{
    private readonly MonitoringDbContext _dbContext;
    /// <summary>
    /// Read only by ResolveReadOnlyGuardAsync, which uses it to look up the target environment's
    /// read-only flag and name.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHttpProxyService _httpProxy;
    private readonly IVariableSubstitutionService _variableSubstitution;
    private readonly ISchemaValidationService _schemaValidation;
    private readonly IIncidentDetectionService _incidentDetection;
    private readonly IAlertEvaluationService _alertEvaluation;
    private readonly IPublisher _publisher;
    private readonly ITestingModule _testingModule;
    private readonly IProjectsModule _projectsModule;
    /// <summary>
    /// Supplies the project and environment names used in the SchemaDrift and Recovered events.
    /// </summary>
    private readonly IMonitorAlertContextResolver _contextResolver;
    private readonly ILogger<CheckExecutionService> _logger;

    // Max body sample size
    private const int MaxBodySampleLength = 4096;

    public CheckExecutionService(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IHttpProxyService httpProxy,
        IVariableSubstitutionService variableSubstitution,
        ISchemaValidationService schemaValidation,
        IIncidentDetectionService incidentDetection,
        IAlertEvaluationService alertEvaluation,
        IPublisher publisher,
        ITestingModule testingModule,
        IProjectsModule projectsModule,
        IMonitorAlertContextResolver contextResolver,
        ILogger<CheckExecutionService> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _httpProxy = httpProxy;
        _variableSubstitution = variableSubstitution;
        _schemaValidation = schemaValidation;
        _incidentDetection = incidentDetection;
        _alertEvaluation = alertEvaluation;
        _publisher = publisher;
        _testingModule = testingModule;
        _projectsModule = projectsModule;
        _contextResolver = contextResolver;
        _logger = logger;
    }

    /// <summary>
    /// Returns null only when the monitor is missing, soft-deleted or disabled. In every other case
    /// a MonitorCheck is persisted and returned, even when the request, auth resolution or variable
    /// substitution fails.
    /// </summary>
    public async Task<MonitorCheck?> ExecuteCheckAsync(long monitorId, CancellationToken ct = default)
    {
        // Soft-deleted monitors are filtered here, so a deleted id behaves the same as an unknown
        // one.
        var monitor = await _dbContext.Monitors
            .FirstOrDefaultAsync(m => m.Id == monitorId && !m.IsDeleted, ct);

        if (monitor is null)
        {
            _logger.LogWarning("Monitor {MonitorId} not found or deleted, skipping check", monitorId);
            return null;
        }

        if (!monitor.IsEnabled)
        {
            _logger.LogDebug("Monitor {MonitorId} is disabled, skipping check", monitorId);
            return null;
        }

        // Load environment variables for substitution
        var variables = await LoadEnvironmentVariablesAsync(monitor.EnvironmentId, ct);

        // Build URL with environment variables resolved
        var (resolvedUrl, urlUnresolved) = _variableSubstitution.Substitute(monitor.TargetUrl, variables);

        // Resolve the static monitor headers with environment variables.
        var resolvedHeaders = ResolveHeaders(monitor.Headers, variables, out var headerUnresolved);

        // With no request body, resolvedBody stays null and the body adds no unresolved names.
        string? resolvedBody;
        List<string> bodyUnresolved;
        if (monitor.RequestBody is not null)
        {
            (resolvedBody, bodyUnresolved) = _variableSubstitution.Substitute(monitor.RequestBody, variables);
        }
        else
        {
            resolvedBody = monitor.RequestBody;
            bodyUnresolved = new List<string>();
        }

        // Names missing from several places are reported once. For example, {host} in both the URL
        // and a header appears a single time in the message.
        var allUnresolved = urlUnresolved
            .Concat(headerUnresolved)
            .Concat(bodyUnresolved ?? [])
            .Distinct()
            .ToList();

        // Sending a request with a literal placeholder still in it is never attempted. The failure
        // is stored with no status code and 0 ms, and the method returns before incident detection
        // or alerting.
        if (allUnresolved.Count > 0)
        {
            var unresolvedMessage = $"Unresolved variables: {string.Join(", ", allUnresolved)}";
            _logger.LogWarning("Monitor {MonitorId} has unresolved variables: {Variables}", monitorId, unresolvedMessage);

            var failedCheck = MonitorCheck.CreateFailure(
                organizationId: monitor.OrganizationId,
                monitorId: monitorId,
                statusCode: null,
                responseTimeMs: 0,
                errorMessage: unresolvedMessage);

            // The monitor's running result is updated before the save, so the failure and the
            // monitor's new state are written in one SaveChangesAsync.
            monitor.RecordCheckResult(false, failedCheck.ExecutedAt);

            _dbContext.MonitorChecks.Add(failedCheck);
            await _dbContext.SaveChangesAsync(ct);

            return failedCheck;
        }

        // Apply the environment's monitoring auth. Headers and query parameters are
        // appended as absolute values so variable interpolation never touches resolved credentials.
        if (monitor.EnvironmentId is not null)
        {
            try
            {
                // A null result means the environment has no auth that applies, and the request
                // goes ahead with only the static headers.
                var httpRequest = await _testingModule.ResolveEnvironmentAuthForRequestAsync(
                    monitor.EnvironmentId.Value, ct);
                if (httpRequest is not null)
                {
                    resolvedHeaders = MergeAuthHeaders(resolvedHeaders, httpRequest.Headers);
                    resolvedUrl = AppendQueryParams(resolvedUrl, httpRequest.QueryParams);
                }
                else
                {
                    _logger.LogDebug(
                        "Monitor {MonitorId}: environment {EnvironmentId} has no applicable auth config",
                        monitorId, monitor.EnvironmentId.Value);
                }
            }
            catch (Exception authEx)
            {
                // Any exception from auth resolution is turned into a stored failed check instead
                // of propagating. Like the unresolved-variable path, it skips incident detection
                // and alerts.
                var authFailureMessage = $"Environment auth resolution failed: {authEx.Message}";
                _logger.LogWarning(authEx,
                    "Monitor {MonitorId}: environment auth resolution failed", monitorId);

                var failedCheck = MonitorCheck.CreateFailure(
                    organizationId: monitor.OrganizationId,
                    monitorId: monitorId,
                    statusCode: null,
                    responseTimeMs: 0,
                    errorMessage: authFailureMessage);

                monitor.RecordCheckResult(false, failedCheck.ExecutedAt);

                _dbContext.MonitorChecks.Add(failedCheck);
                await _dbContext.SaveChangesAsync(ct);

                return failedCheck;
            }
        }

        // statusCode stays 0 and responseBody stays null when the proxy throws. That keeps the
        // schema-validation condition below false for exception paths.
        int statusCode = 0;
        string? responseBody = null;
        string? errorMessage = null;
        MonitorCheck check;

        try
        {
            // The read-only guard is resolved inline just before sending, so its database lookup
            // runs only for checks that got past substitution and auth.
            var response = await _httpProxy.ExecuteRequestWithTimingAsync(
                resolvedUrl,
                monitor.HttpMethod,
                resolvedHeaders,
                resolvedBody,
                monitor.TimeoutSeconds,
                await ResolveReadOnlyGuardAsync(monitor, ct),
                ct);

            responseBody = response.Body;
            statusCode = response.StatusCode;
            errorMessage = response.Error;

            // Success needs both no transport error and an exact status match. For example,
            // ExpectedStatusCode 200 with a 201 response is a failure reading "Expected status
            // 200, got 201".
            if (response.Error is null && statusCode == monitor.ExpectedStatusCode)
            {
                check = MonitorCheck.CreateSuccess(
                    organizationId: monitor.OrganizationId,
                    monitorId: monitorId,
                    statusCode: statusCode,
                    responseTimeMs: response.ElapsedMilliseconds,
                    dnsMs: response.TimingBreakdown?.DnsMs,
                    connectMs: response.TimingBreakdown?.ConnectMs,
                    tlsMs: response.TimingBreakdown?.TlsMs,
                    firstByteMs: response.TimingBreakdown?.FirstByteMs,
                    downloadMs: response.TimingBreakdown?.DownloadMs,
                    responseBodyHash: ComputeBodyHash(response.Body),
                    headersJson: SerializeHeaders(response.Headers),
                    bodySample: TruncateBody(response.Body)
                );
            }
            else
            {
                // A proxy-reported error message takes precedence over the status mismatch text.
                var failMessage = errorMessage ?? $"Expected status {monitor.ExpectedStatusCode}, got {statusCode}";
                check = MonitorCheck.CreateFailure(
                    organizationId: monitor.OrganizationId,
                    monitorId: monitorId,
                    statusCode: statusCode,
                    responseTimeMs: response.ElapsedMilliseconds,
                    errorMessage: failMessage,
                    dnsMs: response.TimingBreakdown?.DnsMs,
                    connectMs: response.TimingBreakdown?.ConnectMs,
                    tlsMs: response.TimingBreakdown?.TlsMs,
                    firstByteMs: response.TimingBreakdown?.FirstByteMs,
                    downloadMs: response.TimingBreakdown?.DownloadMs);
            }
        }
        catch (Exception ex)
        {
            // errorMessage keeps the bare exception message, without the "Request failed:" prefix.
            // That bare message is what NotDeployedDetector sees below.
            _logger.LogError(ex, "Error executing check for monitor {MonitorId}", monitorId);
            errorMessage = ex.Message;

            check = MonitorCheck.CreateFailure(
                organizationId: monitor.OrganizationId,
                monitorId: monitorId,
                statusCode: null,
                responseTimeMs: 0,
                errorMessage: $"Request failed: {ex.Message}");
        }

        // A "not deployed yet" failure is recorded, but raises no incident and no alert.
        var isNotDeployed = !check.IsSuccess && NotDeployedDetector.IsNotDeployed(
            monitor, check.StatusCode, errorMessage);

        // The not-deployed flag is passed only in this call. The early failure paths above record
        // without it.
        monitor.RecordCheckResult(check.IsSuccess, check.ExecutedAt, isNotDeployed);
        _dbContext.MonitorChecks.Add(check);
        await _dbContext.SaveChangesAsync(ct);

        // Validation runs only on a successful check of a monitor linked to an endpoint, with
        // validation not Off and a non-empty body. Because the check is saved above first,
        // validation receives an already persisted check.
        SchemaValidationResult? schemaResult = null;
        if (check.IsSuccess
            && monitor.EndpointId != null
            && monitor.SchemaValidationMode != SchemaValidationMode.Off
            && !string.IsNullOrEmpty(responseBody))
        {
            var validationResult = await _schemaValidation.ValidateResponseAsync(
                check, monitor, responseBody, statusCode, ct);

            if (validationResult is not null)
            {
                schemaResult = validationResult;
                // The drift count sums all three severities. For example, 1 error, 2 warnings and
                // 0 info give 3, even though only errors can fail the check in Strict mode.
                var driftCount = schemaResult.ErrorCount + schemaResult.WarningCount + schemaResult.InfoCount;
                check.SetSchemaValidationResult(schemaResult.Passed, driftCount);
                _dbContext.SchemaValidationResults.Add(schemaResult);

                // Only Strict mode turns a schema mismatch into a failed check; Warn-style modes
                // keep the success and record the drift count alone. RecordCheckResult is called a
                // second time here, this time without the not-deployed flag, since the check was a
                // success when first recorded.
                if (monitor.SchemaValidationMode == SchemaValidationMode.Strict && !schemaResult.Passed)
                {
                    check.MarkAsSchemaValidationFailure(schemaResult.ErrorCount);
                    monitor.RecordCheckResult(false, check.ExecutedAt);
                }

                // This second save stores the validation result row and any Strict-mode downgrade
                // of the check and monitor.
                await _dbContext.SaveChangesAsync(ct);
            }
        }

        _logger.LogInformation(
            "Monitor {MonitorId} check completed: Success={IsSuccess}, StatusCode={StatusCode}, ResponseTime={ResponseTimeMs}ms",
            monitorId, check.IsSuccess, check.StatusCode, check.ResponseTimeMs);

        // Not-deployed failures return here, so neither incident detection nor alert evaluation
        // ever sees them.
        if (isNotDeployed)
        {
            _logger.LogInformation(
                "Monitor {MonitorId} is waiting for deployment — endpoint not served by its environment yet. " +
                "No incident, no alert.",
                monitorId);
            return check;
        }

        // Incident detection and alert evaluation are isolated in separate try blocks. A failure
        // in one is logged and does not stop the other, nor the return of the already saved check.
        try
        {
            await _incidentDetection.ProcessCheckResultAsync(monitor, check, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during incident detection for monitor {MonitorId}", monitorId);
        }

        // Each alert returned is published in order. An exception while publishing one stops the
        // remaining alerts, and it is logged here.
        try
        {
            var alerts = await _alertEvaluation.EvaluateAlertsAsync(monitor, check, ct);
            foreach (var alert in alerts)
            {
                await PublishAlertEventAsync(alert, monitor, check, schemaResult, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during alert evaluation for monitor {MonitorId}", monitorId);
        }

        return check;
    }

    /// <summary>
    /// Maps an evaluated alert to at most one lifecycle event and publishes it. Every event is
    /// raised with actor id 0 and actor name "System". The project context is resolved before the
    /// state is checked, so it is looked up even when no event results.
    /// </summary>
    private async Task PublishAlertEventAsync(
        MonitorAlert alert,
        Monitor monitor,
        MonitorCheck check,
        SchemaValidationResult? schemaResult,
        CancellationToken ct)
    {
        MonitoringLifecycleEvent? monitoringEvent = null;

        var projectContext = await _contextResolver.ResolveAsync(monitor, ct);

        // A firing alert publishes the event for its type; ErrorRate uses the CheckFailed
        // event, and any other type publishes nothing.
        if (alert.State == AlertState.Firing)
        {
            // Create new alert event
            monitoringEvent = alert.AlertType switch
            {
                MonitorAlertType.Downtime => MonitoringLifecycleEvent.CheckFailed(
                    monitor.OrganizationId, monitor.ProjectId, 0, "System",
                    monitor.PublicId, monitor.Name, monitor.CurrentStatus,
                    check.StatusCode, check.ResponseTimeMs),
                MonitorAlertType.LatencyThreshold => MonitoringLifecycleEvent.LatencyThreshold(
                    monitor.OrganizationId, monitor.ProjectId, 0, "System",
                    monitor.PublicId, monitor.Name, check.ResponseTimeMs),
                MonitorAlertType.SchemaDrift => MonitoringLifecycleEvent.SchemaDriftDetected(
                    monitor.OrganizationId, monitor.ProjectId, 0, "System",
                    monitor.PublicId, monitor.Name, check.SchemaDriftCount ?? 0,
                    monitor.TargetUrl, monitor.HttpMethod,
                    schemaResult?.ErrorCount ?? 0, schemaResult?.WarningCount ?? 0,
                    MapDriftItemSummaries(schemaResult),
                    projectContext.ProjectName, projectContext.EnvironmentName),
                MonitorAlertType.ErrorRate => MonitoringLifecycleEvent.CheckFailed(
                    monitor.OrganizationId, monitor.ProjectId, 0, "System",
                    monitor.PublicId, monitor.Name, monitor.CurrentStatus,
                    check.StatusCode, check.ResponseTimeMs),
                _ => null
            };
        }
        else if (alert.State == AlertState.Idle)
        {
            // Alert resolved
            if (alert.LastResolvedAt.HasValue)
            {
                // An Idle alert yields Recovered only when LastResolvedAt is set. An Idle alert
                // without a resolution time publishes nothing.
                monitoringEvent = MonitoringLifecycleEvent.Recovered(
                    monitor.OrganizationId, monitor.ProjectId, 0, "System",
                    monitor.PublicId, monitor.Name,
                    projectContext.ProjectName, projectContext.EnvironmentName);
            }
        }

        if (monitoringEvent != null)
        {
            await _publisher.Publish(monitoringEvent, ct);
        }
    }

    /// <summary>
    /// Camel-case naming so the stored drift JSON's property names map onto SchemaDriftItem. It is
    /// static so one options instance is reused across calls.
    /// </summary>
    private static readonly JsonSerializerOptions DriftItemJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Turns the validation result's stored drift JSON into event summaries. It returns null when
    /// there is no result, no JSON, or JSON that fails to parse, so the event carries no item list
    /// rather than failing.
    /// </summary>
    private static IReadOnlyList<MonitoringDriftItemSummary>? MapDriftItemSummaries(
        SchemaValidationResult? schemaResult)
    {
        if (schemaResult is null || string.IsNullOrEmpty(schemaResult.DriftItemsJson))
        {
            return null;
        }

        List<SchemaDriftItem>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<SchemaDriftItem>>(
                schemaResult.DriftItemsJson, DriftItemJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        // Items are sorted by descending Severity value and the severity is rendered in camel
        // case. For example, a value printing as Warning becomes warning.
        return items?
            .OrderByDescending(i => i.Severity)
            .Select(i => new MonitoringDriftItemSummary(
                i.Path,
                i.ChangeType,
                JsonNamingPolicy.CamelCase.ConvertName(i.Severity.ToString()),
                i.ExpectedValue,
                i.ActualValue))
            .ToList();
    }

    /// <summary>
    /// Loads the target environment's resolved variables for substitution.
    /// No environment — empty list, so values pass through unchanged.
    /// </summary>
    private async Task<IReadOnlyList<EnvironmentVariableDto>> LoadEnvironmentVariablesAsync(
        long? environmentId, CancellationToken ct)
    {
        if (environmentId is null)
        {
            return [];
        }

        // The environment id comes from the monitor as stored. Resolution of the variables
        // themselves is left to the projects module.
        return await _projectsModule.GetResolvedVariablesForEnvironmentAsync(environmentId.Value, ct);
    }

    /// <summary>
    /// Deserializes a monitor's stored headers JSON and applies variable substitution
    /// to every value. Returns null when the JSON is empty/malformed (legacy contract).
    /// Accumulates unresolved variable names from the substitution helper.
    /// </summary>
    private Dictionary<string, string>? ResolveHeaders(
        string? headersJson,
        IReadOnlyList<EnvironmentVariableDto> variables,
        out List<string> unresolvedVariables)
    {
        // The out list is assigned before any early return, so callers always get a list (empty
        // when nothing was substituted).
        unresolvedVariables = new List<string>();

        if (string.IsNullOrWhiteSpace(headersJson))
        {
            return null;
        }

        Dictionary<string, string>? rawHeaders;
        try
        {
            rawHeaders = JsonSerializer.Deserialize<Dictionary<string, string>>(headersJson);
        }
        catch
        {
            // Malformed monitor headers JSON — preserve legacy null contract.
            return null;
        }

        // A JSON null or an empty object is returned as is. The caller then sees null or an empty
        // dictionary with no unresolved names.
        if (rawHeaders is null || rawHeaders.Count == 0)
        {
            return rawHeaders;
        }

        // Keys are copied with the default comparer, so header names keep the exact casing stored
        // on the monitor until MergeAuthHeaders rebuilds them.
        var resolved = new Dictionary<string, string>();
        foreach (var (name, rawValue) in rawHeaders)
        {
            var (value, unresolved) = _variableSubstitution.Substitute(rawValue, variables);
            resolved[name] = value;
            unresolvedVariables.AddRange(unresolved);
        }

        return resolved;
    }

    /// <summary>
    /// Merges auth-resolved headers into the (optional) static monitor headers; an existing
    /// header wins on a clash. Appended as absolute values — no variable interpolation.
    /// </summary>
    private static Dictionary<string, string> MergeAuthHeaders(
        Dictionary<string, string>? staticHeaders,
        IReadOnlyDictionary<string, string> authHeaders)
    {
        // A new dictionary is always built, so the input is never modified. Its case-insensitive
        // comparer means a static "authorization" blocks an auth "Authorization".
        var merged = staticHeaders is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(staticHeaders, StringComparer.OrdinalIgnoreCase);

        foreach (var (name, value) in authHeaders)
        {
            if (!merged.ContainsKey(name))
            {
                merged[name] = value;
            }
        }

        return merged;
    }

    /// <summary>
    /// Appends auth-resolved query parameters (e.g.
    /// <c>access_token</c>) to the target
    /// URL. Values are escaped here; substitution must not touch them afterwards.
    /// </summary>
    private static string AppendQueryParams(string url,
    IReadOnlyDictionary<string, string> queryParams)
    {
        foreach (var (name, value) in queryParams)
        {
            // The separator is recomputed per parameter. For example, "/status" with k="a b" then
            // x="1" becomes "/status?k=a%20b&x=1".
            var separator = url.Contains('?') ? "&" : "?";
            url = $"{url}{separator}{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}";
        }

        return url;
    }

    private static string? ComputeBodyHash(string? body)
    {
        if (string.IsNullOrEmpty(body))
            return null;

        // Empty and absent bodies both get a null hash instead of a hash of an empty string.
        return Hashing.Sha256HexLower(body);
    }

    private static string? SerializeHeaders(Dictionary<string, string>? headers)
    {
        if (headers is null || headers.Count == 0)
            return null;

        // Returns null rather than "{}" for an empty header set, so no headers and empty headers
        // store the same way.
        return JsonSerializer.Serialize(headers);
    }

    private static string? TruncateBody(string? body)
    {
        if (string.IsNullOrEmpty(body))
            return null;

        // The limit counts UTF-16 characters, not bytes. For example, a 5000-character body keeps
        // its first 4096 characters.
        return body.Length <= MaxBodySampleLength
            ? body
            : body[..MaxBodySampleLength];
    }

    /// <summary>
    /// Resolves the read-only guard for the monitor's target environment from its
    /// read-only flag and name. No environment, or an unknown one, yields no guard.
    /// </summary>
    private async Task<ReadOnlyTargetGuard> ResolveReadOnlyGuardAsync(Monitor monitor, CancellationToken ct)
    {
        if (monitor.EnvironmentId is null)
        {
            return ReadOnlyTargetGuard.None;
        }

        // The environment must also belong to the monitor's project. An id from another project
        // finds nothing and yields ReadOnlyTargetGuard.None.
        var environment = await _projectsDbContext.Environments
            .AsNoTracking()
            .Where(e => e.Id == monitor.EnvironmentId.Value && e.ProjectId == monitor.ProjectId)
            .Select(e => new { e.IsReadOnly, e.Name })
            .FirstOrDefaultAsync(ct);

        // An environment that is found always yields a guard built from its flag and name. Whether
        // that guard restricts the request depends on ForEnvironment.
        return environment is null
            ? ReadOnlyTargetGuard.None
            : ReadOnlyTargetGuard.ForEnvironment(environment.IsReadOnly, environment.Name);
    }
}
