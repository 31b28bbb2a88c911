using Microsoft.EntityFrameworkCore;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// <para>
/// Promotes a version into an environment and pins it there.
/// </para>
/// <para>
/// Promoting into a <em>freezes_version</em> environment also makes the spec content immutable, records an
/// impact report and runs impact-gated publish. Promoting into an ordinary environment just repoints its pin
/// and leaves the spec content editable. The two share every other path: the pin moves, and the promotion is
/// recorded for one-click rollback.
/// </para>
/// </summary>
public class SpecPromotionService : ISpecPromotionService
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    // For the environment catalogue. Going through the contract keeps the pin's environment reference
    // a real row in Projects instead of a Guid this module has to trust.
    private readonly IProjectsModule _projectsModule;
    private readonly ISpecFreezeService _freezeService;
    private readonly IFreezePermissionGuard _freezeGuard;
    private readonly IOpenApiDocumentBuilder _documentBuilder;
    private readonly IPublisher _publisher;
    private readonly ILogger<SpecPromotionService> _logger;

    public SpecPromotionService(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IProjectsModule projectsModule,
        ISpecFreezeService freezeService,
        IFreezePermissionGuard freezeGuard,
        IOpenApiDocumentBuilder documentBuilder,
        IPublisher publisher,
        ILogger<SpecPromotionService> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _projectsModule = projectsModule;
        _freezeService = freezeService;
        _freezeGuard = freezeGuard;
        _documentBuilder = documentBuilder;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<PromotionResultDto> PromoteAsync(SpecPromotionRequest request, CancellationToken cancellationToken = default)
    {
        var context = await ResolveAsync(
            request.OrganizationId, request.ProjectPublicId, request.SpecPublicId, request.EnvironmentPublicId, cancellationToken);

        var version = await _dbContext.SpecVersions.FirstOrDefaultAsync(
            v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == context.Spec.Id && !v.IsDeleted,
            cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // A Deprecated version cannot be promoted. Roll back TO it if you genuinely need it again.
        if (version.Status == VersionStatus.Deprecated)
            throw new ConflictException("A deprecated version cannot be promoted.", "VERSION_DEPRECATED");

        return await ApplyPromotionAsync(
            context, version, request.Source, request.ActorUserId, request.PublishTarget, request.ImpactAcknowledged,
            isRollback: false, request.EnforceFreezePermission, cancellationToken);
    }

    public async Task<PromotionResultDto> RollbackAsync(
        long organizationId,
        Guid projectPublicId,
        Guid specPublicId,
        Guid environmentPublicId,
        PinSource source,
        long? actorUserId,
        bool enforceFreezePermission = true,
        CancellationToken cancellationToken = default)
    {
        var context = await ResolveAsync(organizationId, projectPublicId, specPublicId, environmentPublicId, cancellationToken);

        // Rollback needs something running now, and the version of that pin is what the history
        // lookup below excludes.
        var currentPin = await _dbContext.EnvironmentSpecPins
                .FirstOrDefaultAsync(p => p.EnvironmentId == context.Environment.Id && p.ApiSpecificationId == context.Spec.Id, cancellationToken)
            ?? throw new ConflictException(
                $"{context.Environment.Name} does not run any version of this API — there is nothing to roll back.",
                "NO_PIN");

        // The previous *distinct* pin. The most recent row is what is running now; this is the one it replaced.
        var previousVersionId = await _dbContext.SpecPromotions.AsNoTracking()
            .Where(p => p.EnvironmentId == context.Environment.Id
                     && p.ApiSpecificationId == context.Spec.Id
                     && p.SpecVersionId != currentPin.SpecVersionId)
            .OrderByDescending(p => p.PromotedAt)
            .Select(p => (long?)p.SpecVersionId)
            .FirstOrDefaultAsync(cancellationToken);

        // A null here means every recorded promotion into this environment used the running
        // version, or none was recorded.
        if (previousVersionId is null)
        {
            throw new ConflictException(
                $"{context.Environment.Name} has never run an earlier version of this API. There is nothing to roll back to — " +
                "withdrawing the contract entirely is a different operation.",
                "NO_PREVIOUS_PROMOTION");
        }

        // Deleted versions are not filtered out, unlike in PromoteAsync, so a rollback can restore
        // a soft-deleted version that the environment ran before.
        var version = await _dbContext.SpecVersions.FirstOrDefaultAsync(
            v => v.Id == previousVersionId.Value && v.ApiSpecificationId == context.Spec.Id, cancellationToken)
            ?? throw new ConflictException("The previous version no longer exists.", "PREVIOUS_VERSION_MISSING");

        // A rollback restores a version the environment already ran, so the impact counts as acknowledged.
        return await ApplyPromotionAsync(
            context, version, source, actorUserId, version.PublishTarget.GetValueOrDefault(),
            impactAcknowledged: true, isRollback: true, enforceFreezePermission, cancellationToken);
    }

    private async Task<PromotionResultDto> ApplyPromotionAsync(
        PromotionContext context,
        SpecVersion version,
        PinSource source,
        long? actorUserId,
        PublishTarget publishTarget,
        bool impactAcknowledged,
        bool isRollback,
        bool enforceFreezePermission,
        CancellationToken cancellationToken)
    {
        // Freezing is the privileged operation here, not versioning. Checked before anything below so a
        // forbidden freeze never leaves a half-built snapshot or a moved pin behind.
        if (context.Environment.FreezesVersion && enforceFreezePermission)
        {
            await _freezeGuard.EnsureCanFreezeAsync(context.Environment.Name, cancellationToken);
        }

        // Read before the pin is moved so the result can report which version was replaced; it is
        // null on the first promotion into this environment.
        var previousPin = await _dbContext.EnvironmentSpecPins
            .FirstOrDefaultAsync(p => p.EnvironmentId == context.Environment.Id && p.ApiSpecificationId == context.Spec.Id, cancellationToken);

        // For the audit row only — so the trail records "v0.3.0 replaced v0.2.4" without anyone joining it.
        var previousVersionNumber = previousPin is null
            ? null
            : await _dbContext.SpecVersions.AsNoTracking()
                .Where(v => v.Id == previousPin.SpecVersionId)
                .Select(v => v.VersionNumber)
                .FirstOrDefaultAsync(cancellationToken);

        // Only this status is checked; a version that is already frozen is never frozen again,
        // even when the environment freezes versions.
        var alreadyFrozen = version.Status == VersionStatus.Published;

        // Promoting into a freezes_version environment *is* the freeze: lock the spec, compute the impact, and
        // (for code-gen targets) publish — all gated on impactAcknowledged. Promoting into an ordinary
        // environment leaves the spec editable; the version is run as-is, so there is no impact to compute or
        // content to lock. The snapshot is recorded with the promotion either way.
        var freezeNow = context.Environment.FreezesVersion && !alreadyFrozen;

        string snapshot;
        if (freezeNow)
        {
            snapshot = await _freezeService.FreezeAsync(
                context.Spec, version, context.ProjectId, context.ProjectPublicId, context.OrganizationId,
                publishTarget, actorUserId, impactAcknowledged, cancellationToken);
        }
        else if (alreadyFrozen)
        {
            // A frozen version keeps the snapshot taken when it was frozen.
            snapshot = version.OpenApiSnapshot;
        }
        else
        {
            // Built from the spec's current raw content, so two promotions of the same unfrozen
            // version can record different snapshots if the spec was edited in between.
            snapshot = await _documentBuilder.BuildPublishSnapshotAsync(context.Spec.Id, version.Id, context.Spec.RawContent, context.Spec.Format, cancellationToken);
        }

        // There is at most one pin per environment and spec: the first promotion creates it, and
        // every later one moves it rather than adding a row.
        if (previousPin is null)
        {
            var pin = EnvironmentSpecPin.Create(
                context.OrganizationId, context.ProjectId, context.Environment.Id, context.Spec.Id, version.Id, source, actorUserId);
            pin.SetCreated(actorUserId);
            _dbContext.EnvironmentSpecPins.Add(pin);
        }
        else
        {
            previousPin.MoveTo(version.Id, source, actorUserId);
            previousPin.SetModified(actorUserId);
        }

        var promotion = SpecPromotion.Create(
            context.OrganizationId, context.ProjectId, context.Environment.Id, context.Spec.Id, version.Id,
            version.VersionNumber, source, snapshot, freezeNow, actorUserId, isRollback);
        _dbContext.SpecPromotions.Add(promotion);
        // The pin move, the new pin or the promotion row and any freeze changes tracked on this
        // context are committed together here; post-freeze side effects and the event come only
        // after, so they never run for a promotion that failed to save.
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (freezeNow)
        {
            await _freezeService.RunPostFreezeSideEffectsAsync(
                context.Spec, version, context.ProjectPublicId, context.ProjectId, context.OrganizationId,
                publishTarget, actorUserId, cancellationToken);
        }

        // Event publishing is best-effort: a failure is logged and swallowed, because the pin has
        // already moved and the promotion is committed, so throwing here would report a failed
        // promotion that actually happened.
        try
        {
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SpecPromoted(
                    context.OrganizationId, context.ProjectId, actorUserId ?? 0, "System",
                    context.Spec.PublicId, context.Spec.Name, version.PublicId, version.VersionNumber,
                    context.Environment.PublicId, context.Environment.Name,
                    freezeNow, context.Environment.IsDocsSource, isRollback),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish promotion lifecycle event for spec {SpecId} into environment {EnvironmentId}",
                context.Spec.Id, context.Environment.Id);
        }

        return new PromotionResultDto(
            promotion.PublicId, context.Environment.PublicId, context.Environment.Name, version.PublicId, version.VersionNumber,
            freezeNow, previousVersionNumber, source, isRollback);
    }

    /// <summary>
    /// Proves <c>projectPublicId</c> belongs to <c>organizationId</c>, <c>specPublicId</c> belongs to
    /// that project, and <c>environmentPublicId</c> is an environment of that project. Every
    /// method builds on this, so a caller can never act outside their own tenant.
    ///
    /// <para>
    /// The environment is read through the Projects module's contract, as it is that module's data.
    /// </para>
    /// </summary>
    private async Task<PromotionContext> ResolveAsync(
        long organizationId, Guid projectPublicId, Guid specPublicId, Guid environmentPublicId, CancellationToken cancellationToken)
    {
        // Filtering on the organization as well as the public id is what confines a caller to
        // their own tenant; a project of another organization looks exactly like a missing one.
        var project = await _projectsDbContext.Projects.AsNoTracking()
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications.FirstOrDefaultAsync(
            s => s.PublicId == specPublicId && s.ProjectId == project.Id && !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Returns null for an environment that belongs to another project, which surfaces as not
        // found rather than forbidden.
        var environment = await _projectsModule.GetEnvironmentInProjectAsync(project.Id, environmentPublicId, cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        return new PromotionContext(project.Id, projectPublicId, project.OrganizationId, spec, environment);
    }

    /// <summary>
    /// The resolved project, specification and environment (<see cref="EnvironmentRoleDto"/>) a promotion works on.
    /// </summary>
    private sealed record PromotionContext(
        long ProjectId,
        Guid ProjectPublicId,
        long OrganizationId,
        ApiSpecification Spec,
        EnvironmentRoleDto Environment);
}
