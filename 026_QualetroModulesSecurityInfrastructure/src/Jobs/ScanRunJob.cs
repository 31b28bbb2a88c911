using System.Text.Json;
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Domain;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Domain.Events;
using Qualetro.Modules.Security.Domain.Scanning;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.Events.Security;
using Qualetro.Shared.Security;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Security.Infrastructure.Jobs;

/// <summary>
/// Executes one queued scan run in the background (Hangfire): builds the run's
/// <see cref="ScanContext"/> from its profile, runs each enabled scanner, saves the findings,
/// records the score and publishes the run's lifecycle events. A cancel request is honoured
/// between scanners; the profile's time budget ends the run as failed.
/// </summary>
[AutomaticRetry(Attempts = 0)]
public sealed class ScanRunJob(
    SecurityDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ApiDesignDbContext apiDesignDbContext,
    IPersonaResolver personaResolver,
    IHttpScanClient httpScanClient,
    IEnumerable<ISecurityScanner> scanners,
    SecurityScoreService scoreService,
    IIdentityModule identityModule,
    IPublisher publisher,
    ILogger<ScanRunJob> logger)
{
    /// <summary>Queues a run of a scheduled profile (the profile's recurring job).</summary>
    public async Task EnqueueScheduledAsync(long scanProfileId, CancellationToken cancellationToken)
    {
        using var _ = TenantFilterSuppression.Suppress();
        var profile = await dbContext.ScanProfiles.FirstOrDefaultAsync(p => p.Id == scanProfileId, cancellationToken);
        if (profile is null || !profile.IsEnabled
            || await dbContext.ScanRuns.AnyAsync(r => r.ScanProfileId == profile.Id
                && (r.Status == ScanStatus.Queued || r.Status == ScanStatus.Running), cancellationToken))
            return;
        var run = ScanRun.Queue(profile, ScanTrigger.Scheduled, profile.CreatedBy ?? 0);
        dbContext.ScanRuns.Add(run);
        await dbContext.SaveChangesAsync(cancellationToken);
        await ExecuteAsync(run.Id, cancellationToken);
    }

    public async Task ExecuteAsync(long scanRunId, CancellationToken cancellationToken)
    {
        using var _ = TenantFilterSuppression.Suppress();
        var run = await dbContext.ScanRuns.FirstOrDefaultAsync(r => r.Id == scanRunId, cancellationToken);
        if (run is null || run.Status != ScanStatus.Queued)
            return;
        var profile = await dbContext.ScanProfiles.IgnoreQueryFilters()
            .FirstAsync(p => p.Id == run.ScanProfileId, cancellationToken);

        var selection = JsonSerializer.Deserialize<Dictionary<string, bool>>(profile.ScannerSelectionJson) ?? [];
        var enabled = scanners.Where(s => selection.GetValueOrDefault(s.Id, true)).ToList();
        run.Start(enabled.Count);
        run.Skip(scanners.Count() - enabled.Count);
        await SaveRunAsync(cancellationToken);

        var found = new List<SecurityFinding>();
        string? error = null;
        var status = ScanStatus.Completed;
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, profile.RequestTimeBudgetSeconds)));
        try
        {
            var context = await BuildContextAsync(profile, run, enabled, cancellationToken);
            foreach (var scanner in enabled)
            {
                if (await CancelRequestedAsync(run.Id, cancellationToken))
                {
                    status = ScanStatus.Cancelled;
                    break;
                }
                run.ScannerStarted(scanner.Id);
                await SaveRunAsync(cancellationToken);
                var checks = new ChecksCounter();
                var drafts = await scanner.ScanAsync(WithProgress(context, checks), budget.Token);
                found.AddRange(await SaveFindingsAsync(run, profile, drafts, cancellationToken));
                run.ScannerCompleted(checks.Total, drafts.Count);
                await SaveRunAsync(cancellationToken);
            }
            if (status == ScanStatus.Completed && await CancelRequestedAsync(run.Id, cancellationToken))
                status = ScanStatus.Cancelled;
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            (status, error) = (ScanStatus.Failed, $"The time budget of {profile.RequestTimeBudgetSeconds} s ran out.");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Any other failure ends the run as failed, so the profile is not left with a run
            // that blocks the next one.
            logger.LogWarning(ex, "Scan run {ScanRunId} failed", run.Id);
            (status, error) = (ScanStatus.Failed, ex.Message);
        }

        var score = await scoreService.RecordAsync(run.OrganizationId, run.ProjectId, run.Id, cancellationToken);
        run.Finish(status, score.Score, error);
        await SaveRunAsync(cancellationToken);
        await PublishCompletedAsync(run, profile, found, cancellationToken);
    }

    private async Task<ScanContext> BuildContextAsync(ScanProfile profile, ScanRun run, IReadOnlyList<ISecurityScanner> enabled, CancellationToken ct)
    {
        var environment = await projectsDbContext.Environments.AsNoTracking()
            .FirstOrDefaultAsync(e => e.PublicId == profile.EnvironmentPublicId && e.ProjectId == profile.ProjectId, ct)
            ?? throw new InvalidOperationException("The profile's environment no longer exists.");
        if (!Uri.TryCreate(environment.BaseUrl?.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
            throw new InvalidOperationException($"The environment '{environment.Name}' has no base URL.");
        var spec = await apiDesignDbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == profile.ApiSpecificationPublicId && s.ProjectId == profile.ProjectId, ct)
            ?? throw new InvalidOperationException("The profile's specification no longer exists.");

        var excluded = JsonSerializer.Deserialize<List<Guid>>(profile.ExcludedEndpointPublicIdsJson) ?? [];
        var endpoints = await apiDesignDbContext.Endpoints.AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !excluded.Contains(e.PublicId))
            .OrderBy(e => e.SortOrder).ThenBy(e => e.Id)
            .Take(SecurityLimits.MaxEndpointsPerScan)
            .Select(e => new { e.Id, e.Path, e.Method })
            .ToListAsync(ct);
        var endpointIds = endpoints.Select(e => e.Id).ToList();
        var secured = await apiDesignDbContext.EndpointSecuritySchemes.AsNoTracking()
            .Where(s => endpointIds.Contains(s.EndpointId))
            .Select(s => s.EndpointId).Distinct().ToListAsync(ct);

        var assignments = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(profile.PersonaAssignmentsJson) ?? [];
        var personaIds = assignments.Keys.Select(k => Guid.TryParse(k, out var id) ? id : Guid.Empty).ToList();
        var personaNames = await dbContext.Personas.AsNoTracking()
            .Where(p => p.ProjectId == profile.ProjectId && personaIds.Contains(p.PublicId))
            .Select(p => p.Name).ToListAsync(ct);
        var personas = await personaResolver.ResolveAllAsync(profile.ProjectId, environment.Id, personaNames, includeDefault: true, ct);

        httpScanClient.Configure(profile.MaxConcurrentRequests, profile.RequestDelayMs,
            ReadOnlyTargetGuard.ForEnvironment(environment.IsReadOnly, environment.Name));
        return new ScanContext
        {
            Profile = new ScanProfileSnapshot(profile.Id, profile.PublicId, profile.ProjectId, environment.Id, spec.Id,
                enabled.Select(s => s.Id).ToHashSet(), new HashSet<long>(), profile.MaxConcurrentRequests,
                profile.RequestDelayMs, profile.RequestTimeBudgetSeconds, profile.EnableRateLimitProbe,
                profile.MaxProbePayloadBytes, profile.FuzzingIntensity),
            Endpoints = endpoints.DistinctBy(e => (e.Method, e.Path))
                .Select(e => new EndpointDescriptor(e.Id, e.Path, e.Method.ToString().ToUpperInvariant(), [], null, [], [],
                    secured.Contains(e.Id)))
                .ToList(),
            BaseUri = baseUri,
            HttpClient = httpScanClient,
            Progress = new Progress<ScanProgress>(),
            Personas = personas.Resolved,
            PersonaAssignments = new Dictionary<string, IReadOnlyList<string>>(),
        };
    }

    /// <summary>A finding seen before is refreshed (and reopened when it was marked fixed).</summary>
    private async Task<List<SecurityFinding>> SaveFindingsAsync(ScanRun run, ScanProfile profile, IReadOnlyList<SecurityFindingDraft> drafts, CancellationToken ct)
    {
        var saved = new List<SecurityFinding>();
        var projectName = await projectsDbContext.Projects.AsNoTracking().Where(p => p.Id == run.ProjectId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct);
        var actorName = await ActorNameAsync(run.TriggeredByUserId, ct);
        foreach (var draft in drafts)
        {
            var fingerprint = SecurityFinding.FingerprintOf(draft);
            var finding = await dbContext.Findings.FirstOrDefaultAsync(f => f.ProjectId == run.ProjectId && f.Fingerprint == fingerprint, ct);
            var reopened = finding is { Status: FindingStatus.Fixed };
            if (finding is null)
            {
                if (await dbContext.Findings.CountAsync(f => f.ProjectId == run.ProjectId, ct) >= SecurityLimits.MaxFindingsPerProject)
                    break;
                finding = SecurityFinding.FromDraft(run.OrganizationId, run.ProjectId, run.Id, draft);
                dbContext.Findings.Add(finding);
            }
            else
            {
                finding.SeenAgain(run.Id, draft);
                if (reopened)
                {
                    dbContext.FindingStatusHistory.Add(new FindingStatusHistory(finding.Id, finding.Status, FindingStatus.Open, null, "Seen again by a scan."));
                    finding.ChangeStatus(FindingStatus.Open, null, null, run.TriggeredByUserId);
                }
                else
                {
                    continue;
                }
            }
            await dbContext.SaveChangesAsync(ct);
            saved.Add(finding);

            var factory = reopened ? (Func<long, long, long, string, Guid, string, Guid, Guid, Severity, string, string?, bool, bool, string?, SecurityLifecycleEvent>)SecurityLifecycleEvent.FindingReopened : SecurityLifecycleEvent.FindingNew;
            await PublishAsync(factory(run.OrganizationId, run.ProjectId, run.TriggeredByUserId, actorName,
                profile.PublicId, profile.Name, run.PublicId, finding.PublicId, finding.Severity, finding.Title,
                finding.Path, profile.NotifyOnCritical, profile.NotifyOnHigh, projectName), ct);
            if (finding.Severity == Severity.Critical)
                await PublishAsync(new SecurityCriticalFindingDetectedEvent(run.ProjectId, run.OrganizationId,
                    finding.PublicId, finding.Title, finding.Method ?? "", finding.Path ?? ""), ct);
        }
        return saved;
    }

    private async Task PublishCompletedAsync(ScanRun run, ScanProfile profile, List<SecurityFinding> found, CancellationToken ct)
    {
        int Count(Severity s) => found.Count(f => f.Severity == s);
        var top = found.OrderByDescending(f => f.Severity)
            .Select(f => new SecurityFindingSummary(f.PublicId, f.Severity, f.ScannerId, f.Title, f.Method, f.Path))
            .ToList();
        var projectName = await projectsDbContext.Projects.AsNoTracking().Where(p => p.Id == run.ProjectId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct);
        await PublishAsync(SecurityLifecycleEvent.ScanCompleted(run.OrganizationId, run.ProjectId, run.TriggeredByUserId,
            await ActorNameAsync(run.TriggeredByUserId, ct), profile.PublicId, profile.Name, run.PublicId, run.Status,
            found.Count, Count(Severity.Critical), Count(Severity.High), Count(Severity.Medium), Count(Severity.Low),
            top, profile.NotifyOnCritical, profile.NotifyOnHigh, projectName), ct);
    }

    /// <summary>Publishing errors are logged and swallowed, so they cannot undo a saved run.</summary>
    private async Task PublishAsync(INotification notification, CancellationToken ct)
    {
        try
        {
            await publisher.Publish(notification, ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to publish {Event}", notification.GetType().Name);
        }
    }

    private async Task<string> ActorNameAsync(long userId, CancellationToken ct) =>
        (await identityModule.GetUsersByIdsAsync([userId], ct)).FirstOrDefault()?.Name ?? "System";

    /// <summary>
    /// A cancel request saved meanwhile changes the run's row version: it is kept, and the
    /// executor's own changes are saved over the fresh row.
    /// </summary>
    private async Task SaveRunAsync(CancellationToken ct)
    {
        try
        {
            await dbContext.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException ex) when (ex.Entries.All(e => e.Entity is ScanRun))
        {
            foreach (var entry in ex.Entries)
            {
                var stored = await entry.GetDatabaseValuesAsync(ct) ?? throw ex;
                entry.OriginalValues.SetValues(stored);
                entry.Property(nameof(ScanRun.CancelRequestedAt)).CurrentValue = stored[nameof(ScanRun.CancelRequestedAt)];
            }
            await dbContext.SaveChangesAsync(ct);
        }
    }

    private Task<bool> CancelRequestedAsync(long runId, CancellationToken ct) =>
        dbContext.ScanRuns.AsNoTracking().AnyAsync(r => r.Id == runId && r.CancelRequestedAt != null, ct);

    private static ScanContext WithProgress(ScanContext context, ChecksCounter counter) => new()
    {
        Profile = context.Profile,
        Endpoints = context.Endpoints,
        BaseUri = context.BaseUri,
        HttpClient = context.HttpClient,
        Progress = counter,
        Personas = context.Personas,
        PersonaAssignments = context.PersonaAssignments,
    };

    /// <summary>Keeps the checks a scanner reports, synchronously (no captured context).</summary>
    private sealed class ChecksCounter : IProgress<ScanProgress>
    {
        public int Total { get; private set; }
        public void Report(ScanProgress value) => Total = value.TotalChecks;
    }
}
