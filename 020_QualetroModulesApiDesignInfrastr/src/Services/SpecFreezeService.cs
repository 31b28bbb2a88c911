/*
 * Freezes a draft or review spec version into a published snapshot in two phases. FreezeAsync
 * works inside the caller's transaction. It checks the version status, runs a style guide gate and
 * then an impact gate, either of which can throw a ConflictException. It then builds the snapshot,
 * updates the version and spec, and stages a publish event on the shared DbContext without saving
 * it. After committing, the caller runs RunPostFreezeSideEffectsAsync. That method sends the
 * broadcast, lifecycle and breaking-change events, the audit entry and the governance refresh,
 * each in its own try-catch so one failure is logged and the rest still run.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Keeps no per-call state of its own; every persisted change made in FreezeAsync goes through the
/// injected DbContext, which the caller is responsible for saving.
/// </summary>
public class SpecFreezeService : ISpecFreezeService
{
    /// <summary>
    /// Shared with the caller's unit of work; the publish event added in FreezeAsync reaches the
    /// database only when the caller calls SaveChanges.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly IOpenApiDocumentBuilder _documentBuilder;
    private readonly IPublisher _publisher;
    private readonly StyleGuideEngine _engine;
    /// <summary>
    /// Supplies the full rule list that the severity resolver merges with the org and project
    /// overrides before the engine validates.
    /// </summary>
    private readonly StyleGuideRuleRegistry _registry;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IServiceCatalogModule _serviceCatalog;
    private readonly ISpecChangeClassifier _changeClassifier;
    private readonly IGovernanceScoreRefresher _governanceRefresher;
    private readonly IProjectsModule _projectsModule;
    private readonly ILogger<SpecFreezeService> _logger;

    public SpecFreezeService(
        ApiDesignDbContext dbContext,
        IOpenApiDocumentBuilder documentBuilder,
        IPublisher publisher,
        StyleGuideEngine engine,
        StyleGuideRuleRegistry registry,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        IServiceCatalogModule serviceCatalog,
        ISpecChangeClassifier changeClassifier,
        IGovernanceScoreRefresher governanceRefresher,
        IProjectsModule projectsModule,
        ILogger<SpecFreezeService> logger)
    {
        _dbContext = dbContext;
        _documentBuilder = documentBuilder;
        _publisher = publisher;
        _engine = engine;
        _registry = registry;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _serviceCatalog = serviceCatalog;
        _changeClassifier = changeClassifier;
        _governanceRefresher = governanceRefresher;
        _projectsModule = projectsModule;
        _logger = logger;
    }

    /// <summary>
    /// Synchronous, transaction-safe portion of the freeze. Executes the full
    /// validation gate, generates the immutable snapshot, writes the publication
    /// event, and flips state fields inside the caller's transaction boundary.
    /// </summary>
    public async Task<string> FreezeAsync(
        ApiSpecification spec,
        SpecVersion version,
        long projectId,
        Guid projectPublicId,
        long organizationId,
        PublishTarget publishTarget,
        long? actorUserId,
        bool impactAcknowledged,
        CancellationToken cancellationToken = default)
    {
        // Any status other than Draft or Review is rejected here, before any gate queries the
        // database or the version is touched.
        if (version.Status != VersionStatus.Draft && version.Status != VersionStatus.Review)
            throw new ConflictException("Only draft or review versions can be frozen.", "VERSION_NOT_PUBLISHABLE");

        // The style guide gate runs first, so a spec failing both gates reports style errors. Both
        // gates run before the snapshot, so a blocked publish never builds a snapshot or changes
        // version state.
        await EnforceStyleGuideAsync(spec, version.Id, projectId, projectPublicId, organizationId, actorUserId, cancellationToken);
        await EnforceImpactGateAsync(spec.Id, organizationId, impactAcknowledged, cancellationToken);

        // The snapshot is built from the spec's current raw content and format. The same string is
        // stored on the version and returned to the caller.
        var snapshot = await _documentBuilder.BuildPublishSnapshotAsync(spec.Id, version.Id, spec.RawContent, spec.Format, cancellationToken);

        // These calls only change tracked entities; nothing is written until the caller saves.
        version.Publish(snapshot, publishTarget);
        version.SetModified(actorUserId);

        // Only a Public target widens the spec's access level; other targets leave the existing
        // level unchanged.
        if (publishTarget == PublishTarget.Public)
        {
            spec.UpdateAccessLevel(DocAccessLevel.Public);
        }

        // A null actor is recorded as user id 0, the same convention used by every side effect
        // below.
        var publishEvent = SpecVersionPublishEvent.Create(
            version.Id, publishTarget, version.ReleaseNotes, actorUserId ?? 0, organizationId);
        // Add only stages the insert, so it commits or rolls back together with the version
        // changes.
        _dbContext.SpecVersionPublishEvents.Add(publishEvent);

        return snapshot;
    }

    /// <summary>
    /// Post-freeze side effects executed after the caller commits the transaction.
    /// Publishes SignalR broadcasts, lifecycle events, breaking-change detection,
    /// audit entries, and governance score refresh. Every operation is wrapped in
    /// try-catch because any failure here would interrupt a completed publish.
    /// </summary>
    public async Task RunPostFreezeSideEffectsAsync(
        ApiSpecification spec,
        SpecVersion version,
        Guid projectPublicId,
        long projectId,
        long organizationId,
        PublishTarget publishTarget,
        long? actorUserId,
        CancellationToken cancellationToken = default)
    {
        // The display name falls back from the user's name to their email and finally to "System"
        // when both are null.
        var actorDisplayName = _currentUser.Name ?? _currentUser.Email ?? "System";
        // If the lookup fails, projectName stays null and the lifecycle events below are still
        // published without it.
        string? projectName = null;
        try
        {
            projectName = await _projectsModule.GetProjectNameAsync(organizationId, projectId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve project name for project {ProjectId}", projectId);
        }

        try
        {
            // Passes the current user's SignalR connection id along with the "published" change
            // for this version.
            await _publisher.Publish(new EntityChangedIntegrationEvent(
                version.PublicId, "specVersion", version.PublicId, "published",
                _currentUser.SignalRConnectionId), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast spec version change");
        }

        try
        {
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SpecPublished(
                    organizationId, projectId, projectPublicId, actorUserId ?? 0, actorDisplayName,
                    spec.PublicId, spec.Name, version.PublicId, version.VersionNumber, projectName),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for spec freeze");
        }

        try
        {
            // Finds the newest non-deleted version of the same spec created strictly before this
            // one, with no status filter. For example, when versions were created at t1, t2 and t3
            // and t3 is being frozen, t2 is chosen. Only its PublicId is projected.
            var previousVersion = await _dbContext.SpecVersions.AsNoTracking()
                .Where(v => v.ApiSpecificationId == spec.Id
                    && v.Id != version.Id
                    && v.CreatedAt < version.CreatedAt
                    && !v.IsDeleted)
                .OrderByDescending(v => v.CreatedAt)
                .Select(v => new { v.PublicId })
                .FirstOrDefaultAsync(cancellationToken);

            // When this is the spec's first version there is nothing to compare, so no
            // classification runs.
            if (previousVersion is not null)
            {
                var comparison = await _changeClassifier.ClassifyAsync(
                    organizationId,
                    projectPublicId,
                    spec.PublicId,
                    previousVersion.PublicId,
                    version.PublicId,
                    actorUserId ?? 0,
                    cancellationToken);

                // The classifier always runs when a previous version exists, but the event is
                // published only for a nonzero breaking count.
                if (comparison.BreakingCount > 0)
                {
                    await _publisher.Publish(
                        ApiDesignLifecycleEvent.BreakingChangeDetected(
                            organizationId, projectId, projectPublicId, actorUserId ?? 0, actorDisplayName,
                            spec.PublicId, spec.Name, version.PublicId, version.VersionNumber,
                            comparison.BreakingCount, projectName),
                        cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            // This single catch covers the previous-version query, the classification and the
            // publish, so a failure in any of them skips the rest of this block only.
            _logger.LogError(ex, "Failed to detect/publish breaking change event");
        }

        try
        {
            // The change payload is JSON holding the version number and the publish target's enum
            // name, for example target "Public".
            await _auditTrail.LogAsync(
                organizationId, spec.Id, nameof(SpecVersion), version.PublicId,
                "published", actorUserId ?? 0, actorDisplayName, null,
                JsonSerializer.Serialize(new { version = version.VersionNumber, target = publishTarget.ToString() }),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write audit entry for spec freeze");
        }

        try
        {
            // Runs last and independently, so earlier failures do not prevent the score refresh.
            await _governanceRefresher.RefreshAsync(spec, projectId, organizationId, actorUserId, actorDisplayName, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to calculate governance score after freeze for spec {SpecId}", spec.Id);
        }
    }

    /// <summary>
    /// Loads the configs and the spec's components, validates them with the engine, and throws a
    /// ConflictException when any error-level violation is found. It returns without validating
    /// when there is no org config, when the org config is disabled, or when the org config does
    /// not enforce on publish.
    /// </summary>
    private async Task EnforceStyleGuideAsync(ApiSpecification spec, long versionId, long projectId, Guid projectPublicId, long organizationId, long? actorUserId, CancellationToken cancellationToken)
    {
        var orgConfig = await _dbContext.OrgStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == organizationId, cancellationToken);

        if (orgConfig is null || !orgConfig.IsEnabled || !orgConfig.EnforceOnPublish)
            return;

        // The project config is optional; a null here is passed straight to the resolver, which
        // then works from the org config alone.
        var projectConfig = await _dbContext.ProjectStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.ProjectId == projectId, cancellationToken);

        // Only the endpoints of the version being published are checked. AsSplitQuery loads each
        // Include collection in its own query. This avoids a cartesian row blow-up when
        // parameters, responses and security schemes are all loaded together.
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters)
            .Include(e => e.Responses)
            .Include(e => e.RequestBody)
            .Include(e => e.SecuritySchemes)
            .AsSplitQuery()
            .Where(e => e.ApiSpecificationId == spec.Id && e.SpecVersionId == versionId)
            .ToListAsync(cancellationToken);

        // Unlike endpoints, schemas, security schemes and tags are loaded for the whole spec and
        // are not filtered by version.
        var schemas = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken);

        var securitySchemes = await _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken);

        var tags = await _dbContext.EndpointTags
            .AsNoTracking()
            .Where(t => t.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken);

        // Both effective severities and naming conventions start from every registered rule and
        // apply the org overrides and then the project overrides.
        var effectiveOverrides = StyleGuideRuleSeverityResolver.BuildEffectiveOverrides(_registry.GetAllRules(), orgConfig, projectConfig);
        var effectiveConventions = StyleGuideRuleSeverityResolver.BuildEffectiveNamingConventions(_registry.GetAllRules(), orgConfig, projectConfig);

        var context = new ValidationContext(
            spec,
            endpoints,
            schemas,
            securitySchemes,
            tags,
            effectiveOverrides,
            null,
            effectiveConventions);

        var report = _engine.Validate(context);

        // Only error-level violations block the publish; warnings are merely counted in the
        // blocked event.
        if (report.HasErrors)
        {
            // A failure to publish the blocked event is logged and must not stop the
            // ConflictException below from being thrown.
            try
            {
                var actorDisplayName = _currentUser.Name ?? _currentUser.Email ?? "System";
                await _publisher.Publish(
                    ApiDesignLifecycleEvent.StyleGuidePublishBlocked(
                        organizationId, projectId, projectPublicId, actorUserId ?? 0, actorDisplayName,
                        spec.PublicId, spec.Name, report.ErrorCount, report.WarningCount),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to publish style guide publish blocked event");
            }

            // The message lists at most 10 errors but reports the full count. With 25 errors it
            // says "25 style guide error(s)" and lists the first 10 as "[ruleId] message" joined
            // by semicolons.
            var errorSummary = report.Violations
                .Where(v => v.Severity == RuleSeverity.Error)
                .Take(10)
                .Select(v => $"[{v.RuleId}] {v.Message}")
                .ToList();

            throw new ConflictException(
                $"Publishing blocked: {report.ErrorCount} style guide error(s) found. " +
                $"Fix all error-level violations or disable 'Enforce on Publish' in organization settings. " +
                $"Violations: {string.Join("; ", errorSummary)}",
                "STYLE_GUIDE_ERRORS");
        }
    }

    /// <summary>
    /// Blocks publishing when the org governance config requires impact
    /// acknowledgement and dependent services exist.
    /// </summary>
    private async Task EnforceImpactGateAsync(long specId, long organizationId, bool impactAcknowledged, CancellationToken cancellationToken)
    {
        // An acknowledged publish skips the gate entirely, including the config lookup and the
        // dependents query.
        if (impactAcknowledged)
            return;

        var config = await _dbContext.OrgGovernanceConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.OrganizationId == organizationId, cancellationToken);

        // A missing org config or a disabled requirement lets the publish through.
        if (config is null || !config.PublishRequiresImpactAcknowledgement)
            return;

        // The throw below sits inside the try, so the ConflictException catch must come before the
        // general catch for the block to reach the caller.
        try
        {
            var dependents = await _serviceCatalog.GetSpecDependentsAsync(specId, cancellationToken);
            if (dependents.Count == 0)
                return;

            throw new ConflictException(
                $"Publishing blocked: {dependents.Count} dependent service(s) may be affected by breaking changes. " +
                "Acknowledge the impact in the publish dialog before proceeding, or disable 'Require Impact Acknowledgement' in governance settings.",
                "IMPACT_NOT_ACKNOWLEDGED");
        }
        catch (ConflictException)
        {
            // A bare rethrow keeps the original exception and stack for the caller.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure from the service catalog is only logged and the method returns
            // normally, so the publish continues as if no dependents were found.
            _logger.LogError(ex, "Failed to check impact gate for spec {SpecId}", specId);
        }
    }
}
