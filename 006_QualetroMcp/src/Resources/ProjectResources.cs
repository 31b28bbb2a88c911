using System.ComponentModel;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Text.Json;
using MediatR;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.MockServer.Application.Queries.GetMockServerByProject;
using Qualetro.Modules.Monitoring.Application.Queries.GetIncidents;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorListStats;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitors;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironments;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuites;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Resources;

/// <summary>
/// Each public static method carrying McpServerResource is a resource whose {projectId} template
/// segment binds to the projectId string parameter.
/// </summary>
[McpServerResourceType]
public class ProjectResources
{
    [McpServerResource(
        UriTemplate = "qualetro://projects/{projectId}/environments",
        Name = "Project Environments",
        MimeType = "application/json")]
    [Description("All environments of a project with their variables (secrets are masked)")]
    public static async Task<ResourceContents> GetEnvironments(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string projectId,
        CancellationToken cancellationToken = default)
    {
        McpToolHelper.GetSession(server, sessionStore);
        // The raw projectId string is still used to rebuild the response Uri, while the parsed
        // Guid is what every query receives.
        var projectGuid = McpToolHelper.ParseGuid(projectId, nameof(projectId));
        // Unlike the other three handlers, this one scopes its queries by the current user's id
        // rather than by an organization id.
        var userId = currentUser.GetRequiredUserId();

        var environments = await mediator.Send(new GetEnvironmentsQuery(projectGuid, userId), cancellationToken);

        var envWithVars = new List<object>();
        // Variables are fetched with one awaited query per environment, in order, so a project
        // with 4 environments costs 5 mediator round trips.
        foreach (var env in environments)
        {
            var vars = await mediator.Send(
                new GetEnvironmentVariablesQuery(projectGuid, env.Id, userId, false, false),
                cancellationToken);

            // The key and the isSecret flag are kept for secret variables so a client still sees
            // that the variable exists. Only its value is replaced by the fixed "***" text,
            // whatever it holds.
            envWithVars.Add(new
            {
                id = env.Id,
                name = env.Name,
                type = env.Type,
                baseUrl = env.BaseUrl,
                variables = vars.Select(v => new
                {
                    key = v.Key,
                    value = v.IsSecret ? "***" : v.Value,
                    isSecret = v.IsSecret,
                }),
            });
        }

        // The Uri echoes the projectId exactly as the client sent it, not the normalized Guid
        // form.
        var result = new TextResourceContents
        {
            Uri = $"qualetro://projects/{projectId}/environments",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(
                new { environments = envWithVars },
                McpToolHelper.JsonOptions),
        };

        return McpToolHelper.WithCacheMeta(result);
    }

    [McpServerResource(
        UriTemplate = "qualetro://projects/{projectId}/test-summary",
        Name = "Test Summary",
        MimeType = "application/json")]
    [Description("Aggregated test coverage and health summary for all test suites in a project")]
    public static async Task<ResourceContents> GetTestSummary(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string projectId,
        CancellationToken cancellationToken = default)
    {
        // The session is kept here because its OrganizationId takes precedence over the user's
        // organization.
        var session = McpToolHelper.GetSession(server, sessionStore);
        var projectGuid = McpToolHelper.ParseGuid(projectId, nameof(projectId));
        // The current user's organization is consulted only when the session carries no
        // organization id.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Every suite is read in one unbounded page, so totalSuites and totalTestCases cover all
        // suites of the project, not only the first 100.
        var suites = await mediator.Send(
            new GetTestSuitesQuery(orgId, projectGuid, Skip: 0, Take: int.MaxValue),
            cancellationToken);

        // Sums per-suite counts, e.g. suites with 3 and 5 test cases give 8. A project with no
        // suites yields 0 for both totals rather than an error.
        var totalCases = suites.Items.Sum(s => s.TestCaseCount);

        // Materialized with ToList so the projection runs once before serialization.
        var suiteNames = suites.Items.Select(s => new
        {
            id = s.Id,
            name = s.Name,
            description = s.Description,
            testCaseCount = s.TestCaseCount,
            tags = s.Tags,
        }).ToList();

        var result = new TextResourceContents
        {
            Uri = $"qualetro://projects/{projectId}/test-summary",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(new
            {
                summary = new
                {
                    totalSuites = suites.Items.Count,
                    totalTestCases = totalCases,
                },
                suites = suiteNames,
            }, McpToolHelper.JsonOptions),
        };

        return McpToolHelper.WithCacheMeta(result);
    }

    [McpServerResource(
        UriTemplate = "qualetro://projects/{projectId}/mock-server",
        Name = "Mock Server",
        MimeType = "application/json")]
    [Description("Mock server configuration and URL for a project")]
    public static async Task<ResourceContents> GetMockServer(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string projectId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        var projectGuid = McpToolHelper.ParseGuid(projectId, nameof(projectId));
        // This uses the same precedence as the test summary: the session's organization first,
        // then the user's.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var mockServer = await mediator.Send(
            new GetMockServerByProjectQuery(orgId, projectGuid, null),
            cancellationToken);

        // A missing mock server still yields a normal resource whose JSON is an object with a
        // single error field. Callers must check for that field instead of expecting a failure.
        var json = mockServer != null
            ? JsonSerializer.Serialize(mockServer, McpToolHelper.JsonOptions)
            : JsonSerializer.Serialize(new { error = "No mock server configured for this project." },
                McpToolHelper.JsonOptions);

        var result = new TextResourceContents
        {
            Uri = $"qualetro://projects/{projectId}/mock-server",
            MimeType = "application/json",
            Text = json,
        };

        return McpToolHelper.WithCacheMeta(result);
    }

    [McpServerResource(
        UriTemplate = "qualetro://projects/{projectId}/monitoring",
        Name = "Monitoring",
        MimeType = "application/json")]
    [Description("Health of a project's monitors: current status, 24h uptime and p95, plus every " +
                 "incident that is still open or acknowledged. Request headers and bodies are omitted — " +
                 "call 'get_monitor' for a monitor's full configuration, or 'list_incidents' for an " +
                 "incident's event history.")]
    public static async Task<ResourceContents> GetMonitoring(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string projectId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        var projectGuid = McpToolHelper.ParseGuid(projectId, nameof(projectId));
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var monitors = await mediator.Send(
            new GetMonitorsQuery(OrganizationId: orgId, ProjectPublicId: projectGuid, IsEnabled: null, Skip: 0, Take: int.MaxValue),
            cancellationToken);
        // Rollups such as uptime and p95 come from this separate per-project stats query, not from
        // the monitor list.
        var stats = await mediator.Send(new GetMonitorListStatsQuery(orgId, projectGuid), cancellationToken);

        // Incidents are fetched for the whole organization, not the project, and then filtered by
        // monitorIds below. No page cap applies, so a project's incident is not cut off before the
        // filter sees it when the organization has many.
        var openIncidents = await mediator.Send(
            new GetIncidentsQuery(orgId, Status: "Open", Skip: 0, Take: int.MaxValue), cancellationToken);
        var ackedIncidents = await mediator.Send(
            new GetIncidentsQuery(orgId, Status: "Acknowledged", Skip: 0, Take: int.MaxValue), cancellationToken);

        // GetMonitors is paged and MonitorDto carries no status timestamp or rollups, so the monitor
        // health view joins against the per-monitor stats; incidents are only in scope when their
        // monitor is one of this project's monitors, all of which are read in one page with no cap.
        var statsById = stats.Items.ToDictionary(s => s.MonitorId);
        // A HashSet gives constant-time membership checks for the incident filter further down.
        var monitorIds = monitors.Items.Select(m => m.Id).ToHashSet();

        var monitorHealth = monitors.Items.Select(m =>
        {
            // When a monitor has no stats entry, s stays null. The five stats-derived fields below
            // are then null instead of the whole monitor being dropped.
            statsById.TryGetValue(m.Id, out var s);
            return new
            {
                monitorId = m.Id,
                name = m.Name,
                targetUrl = m.TargetUrl,
                method = m.HttpMethod,
                expectedStatus = m.ExpectedStatusCode,
                intervalSeconds = m.IntervalSeconds,
                timeoutSeconds = m.TimeoutSeconds,
                region = m.Region,
                isEnabled = m.IsEnabled,
                currentStatus = m.CurrentStatus,
                consecutiveFailures = m.ConsecutiveFailures,
                lastCheckAt = m.LastCheckAt,
                schemaValidationMode = m.SchemaValidationMode,
                boundEnvironmentId = m.EnvironmentId,
                endpointId = m.EndpointId,
                specVersionId = m.SpecVersionId,
                isEndpointOrphaned = m.IsEndpointOrphaned,
                uptime24h = s?.Uptime24h,
                p95ResponseTimeMs = s?.P95ResponseTimeMs,
                downSince = s?.DownSince,
                lastFailureStatusCode = s?.LastFailureStatusCode,
                lastFailureMessage = s?.LastFailureMessage,
            };
        }).ToList();

        // Open incidents are placed before acknowledged ones, then the project filter runs, and
        // the final order is newest StartedAt first. For example, an acknowledged incident from
        // 10:00 is listed ahead of an open one from 09:00.
        var activeIncidents = openIncidents.Items.Concat(ackedIncidents.Items)
            .Where(i => monitorIds.Contains(i.MonitorId))
            .OrderByDescending(i => i.StartedAt)
            .Select(i => new
            {
                incidentId = i.Id,
                monitorId = i.MonitorId,
                monitorName = i.MonitorName,
                status = i.Status,
                startedAt = i.StartedAt,
                acknowledgedAt = i.AcknowledgedAt,
                cause = i.Cause,
                checksAffected = i.ChecksAffected,
                environmentName = i.EnvironmentName,
                apiSpecName = i.ApiSpecName,
                effectivePolicyName = i.EffectivePolicyName,
            })
            .ToList();

        // totalMonitors comes from TotalCount, and activeMonitors and failingMonitors count the
        // monitors returned, which are all of them. The "down" match ignores case.
        var result = new TextResourceContents
        {
            Uri = $"qualetro://projects/{projectId}/monitoring",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(new
            {
                summary = new
                {
                    totalMonitors = monitors.TotalCount,
                    activeMonitors = monitors.Items.Count(m => m.IsEnabled),
                    failingMonitors = monitors.Items.Count(m =>
                        m.CurrentStatus.Equals("down", StringComparison.OrdinalIgnoreCase)),
                    activeIncidentCount = activeIncidents.Count,
                },
                monitors = monitorHealth,
                activeIncidents,
            }, McpToolHelper.JsonOptions),
        };

        // All four handlers return their result through WithCacheMeta as the final step.
        return McpToolHelper.WithCacheMeta(result);
    }
}
