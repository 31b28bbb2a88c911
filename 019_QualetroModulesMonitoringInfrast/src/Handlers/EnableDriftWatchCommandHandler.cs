/*
 * Enables drift watching for one API spec in one environment by validating the two text options,
 * resolving project, environment, spec and the spec's latest published version, then handing one
 * provisioning item per endpoint of that version to the provisioning service. The projects context
 * is used only for lookups, while the monitoring context is written only inside
 * ApplySharpnessAsync. The alert policy is applied after provisioning, and cached policy
 * resolution for updated monitors is cleared only after that, so those monitors resolve against
 * the changed policy.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Commands.EnableDriftWatch;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Turns on contract drift watching for an API spec: provisions monitors for the endpoints of the
/// spec's latest published version in the chosen environment, and creates or updates a spec-scoped
/// alert policy carrying a Drift rule at the chosen sharpness.
/// </summary>
public class EnableDriftWatchCommandHandler
    : ICommandHandler<EnableDriftWatchCommand, DriftWatchResultDto>
{
    /// <summary>
    /// ApplySharpnessAsync finds an existing policy by this exact name, so renaming it makes later
    /// runs miss older policies and create a new one.
    /// </summary>
    internal const string DriftWatchPolicyName = "Contract Drift Watch";

    private readonly ProjectsDbContext _projectsDbContext;
    private readonly MonitoringDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IMonitorProvisioningService _provisioningService;
    private readonly IAlertPolicyResolutionService _policyResolutionService;

    public EnableDriftWatchCommandHandler(
        ProjectsDbContext projectsDbContext,
        MonitoringDbContext dbContext,
        IApiDesignModule apiDesignModule,
        IMonitorProvisioningService provisioningService,
        IAlertPolicyResolutionService policyResolutionService)
    {
        _projectsDbContext = projectsDbContext;
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _provisioningService = provisioningService;
        _policyResolutionService = policyResolutionService;
    }

    public async Task<DriftWatchResultDto> Handle(
        EnableDriftWatchCommand request, CancellationToken cancellationToken)
    {
        // Input is trimmed and lowercased, so " Strict " maps to Strict; any other value throws
        // before any database work.
        var schemaMode = request.SchemaMode.Trim().ToLowerInvariant() switch
        {
            "warn" => SchemaValidationMode.Warn,
            "strict" => SchemaValidationMode.Strict,
            _ => throw new ValidationException("Schema mode must be 'warn' or 'strict'.", "INVALID_SCHEMA_MODE")
        };

        // Sharpness stays a lowercase string because it is written into the drift rule's JSON
        // condition and returned in the result.
        var sharpness = request.AlertSharpness.Trim().ToLowerInvariant();
        if (sharpness != "error" && sharpness != "warning")
            throw new ValidationException("Alert sharpness must be 'error' or 'warning'.", "INVALID_ALERT_SHARPNESS");

        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on both the public id and projectId rejects an environment that belongs to
        // another project.
        var environment = await _projectsDbContext.Environments
            .AsNoTracking()
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id, e.BaseUrl })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Environment not found or does not belong to the project.", "ENVIRONMENT_NOT_FOUND");

        var specId = await _apiDesignModule.GetSpecIdInProjectAsync(
            request.SpecPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var specBasePath = await _apiDesignModule.GetSpecBasePathAsync(specId, cancellationToken);

        // Drift watch needs a pinned contract version: resolve the spec's latest published version
        // and take the endpoints at it. Unpublished specs can't be watched.
        var latest = (await _apiDesignModule.GetLatestPublishedVersionsAsync(new[] { specId }, cancellationToken))
            .GetValueOrDefault(specId)
            ?? throw new ValidationException(
                "This specification has no published version yet. Publish it first to enable drift watch.",
                "SPEC_NOT_PUBLISHED");

        var endpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(specId, latest.VersionId, cancellationToken);

        var items = endpoints
            .Select(e => new MonitorProvisionItem(e, null, null, null, null))
            .ToList();

        // New monitors default to a 300-second interval and 30-second timeout; an environment
        // without a base URL passes an empty string; UpdateExistingSchemaMode is set so existing
        // monitors also receive the chosen schema mode.
        var result = await _provisioningService.ProvisionAsync(
            new MonitorProvisionContext(
                ProjectId: projectId,
                OrganizationId: request.OrganizationId,
                EnvironmentId: environment.Id,
                BaseUrl: environment.BaseUrl ?? "",
                SpecBasePath: specBasePath,
                SpecVersionId: latest.VersionId,
                DefaultIntervalSeconds: 300,
                DefaultTimeoutSeconds: 30,
                SchemaMode: schemaMode,
                ActorUserId: request.CreatorUserId,
                UpdateExistingSchemaMode: true),
            items,
            cancellationToken);

        // Apply the alert sharpness to the spec-scoped drift watch policy (created or pre-existing).
        await ApplySharpnessAsync(
            request.OrganizationId, projectId, specId, sharpness, request.CreatorUserId, cancellationToken);

        // Only monitors in Updated are invalidated; this runs after ApplySharpnessAsync so a fresh
        // resolution sees the new or changed policy.
        foreach (var monitor in result.Updated)
            await _policyResolutionService.InvalidateCacheAsync(monitor.Id, cancellationToken);

        // The endpoint count is the number of endpoints found at the latest version, alongside the
        // per-outcome counts from provisioning.
        return new DriftWatchResultDto(
            result.Created.Count,
            result.Updated.Count,
            result.Skipped,
            endpoints.Count,
            sharpness,
            result.Warnings);
    }

    /// <summary>
    /// Applies the chosen sharpness to the spec's spec-scoped "Contract Drift Watch" policy.
    /// An existing policy is left alone except for its Drift rule, whose condition is updated
    /// to the chosen minimum severity. Without such a policy, "warning" sharpness creates one
    /// that mirrors the default downtime rule (a spec-scoped policy replaces the project default)
    /// and adds a Drift rule on top; "error" sharpness creates nothing.
    /// </summary>
    private async Task ApplySharpnessAsync(
        long organizationId, long projectId, long specId, string sharpness, long userId, CancellationToken ct)
    {
        // A policy qualifies only if it is not deleted and has a non-deleted ApiSpec-scope
        // assignment to this spec; Rules are included because the drift rule may be edited in
        // place.
        var policy = await _dbContext.AlertPolicies
            .Include(p => p.Rules)
            .Where(p => p.ProjectId == projectId
                        && p.Name == DriftWatchPolicyName
                        && !p.IsDeleted
                        && _dbContext.AlertPolicyAssignments.Any(a =>
                            a.AlertPolicyId == p.Id && a.Scope == AlertPolicyScope.ApiSpec && a.ApiSpecId == specId && !a.IsDeleted))
            .FirstOrDefaultAsync(ct);

        // For "warning" this yields {"minSeverity": "warning"}; the string is compared verbatim
        // with the stored condition.
        var driftCondition = "{\"minSeverity\": \"" + sharpness + "\"}";

        if (policy is not null)
        {
            // If the existing policy has no SchemaDrift rule, nothing is added and the policy
            // stays as it is.
            var drift = policy.Rules.FirstOrDefault(r => r.AlertType == MonitorAlertType.SchemaDrift);
            if (drift is not null && drift.ConditionJson != driftCondition)
            {
                // Cooldown, notification channels and enabled state are carried over, and saving
                // happens only when the condition actually changed.
                drift.Update(driftCondition, drift.CooldownMinutes, drift.NotificationChannelsJson, drift.IsEnabled);
                await _dbContext.SaveChangesAsync(ct);
            }
            return;
        }

        if (sharpness == "error")
            return;

        var created = AlertPolicy.Create(organizationId, projectId, DriftWatchPolicyName,
            "Created by drift watch: alerts on any contract deviation (warning severity and up). " +
            "Mirrors the default downtime rule because a spec-scoped policy replaces the project default.");
        created.SetCreated(userId);

        // Downtime fires after three consecutive failures; the drift rule below is created with 60
        // where this one has 5.
        var downtime = AlertPolicyRule.Create(0, MonitorAlertType.Downtime, "{\"consecutiveFailures\": 3}", 5);
        downtime.SetCreated(userId);
        created.AddRule(downtime);

        var driftRule = AlertPolicyRule.Create(0, MonitorAlertType.SchemaDrift, driftCondition, 60);
        driftRule.SetCreated(userId);
        created.AddRule(driftRule);

        _dbContext.AlertPolicies.Add(created);
        // The policy is saved first so created.Id is set before the assignment that references it
        // is built and saved.
        await _dbContext.SaveChangesAsync(ct);

        var assignment = AlertPolicyAssignment.CreateForApiSpec(organizationId, created.Id, specId);
        assignment.SetCreated(userId);
        _dbContext.AlertPolicyAssignments.Add(assignment);
        await _dbContext.SaveChangesAsync(ct);
    }
}
