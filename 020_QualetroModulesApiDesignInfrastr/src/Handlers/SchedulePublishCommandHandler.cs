/*
 * Queues a publish of a spec version for a later time. The project id is resolved first, because
 * the spec lookup is filtered by it and the version lookup by the spec's id. Versions that are not
 * in draft or review, or that already have a pending schedule, are rejected. The requested time is
 * normalized to UTC and must be more than a minute ahead. A permission check follows, then the new
 * ScheduledPublish row is saved and its public id returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SchedulePublish;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class SchedulePublishCommandHandler : ICommandHandler<SchedulePublishCommand, Guid>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IProjectsModule _projectsModule;
    private readonly IFreezePermissionGuard _freezeGuard;

    public SchedulePublishCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IProjectsModule projectsModule,
        IFreezePermissionGuard freezeGuard)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _projectsModule = projectsModule;
        _freezeGuard = freezeGuard;
    }

    public async Task<Guid> Handle(SchedulePublishCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Filtering by project id means a spec public id that belongs to another project gives
        // SPEC_NOT_FOUND rather than a match.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (version.Status != VersionStatus.Draft && version.Status != VersionStatus.Review)
            throw new ConflictException(
                "Only draft or review versions can be scheduled for publish.",
                "VERSION_NOT_SCHEDULABLE");

        // This check before the insert keeps each version to at most one pending scheduled
        // publish, so the caller must cancel an existing one before rescheduling.
        var existingPending = await _dbContext.ScheduledPublishes
            .AnyAsync(s => s.SpecVersionId == version.Id && s.Status == ScheduledPublishStatus.Pending, cancellationToken);

        if (existingPending)
            throw new ConflictException(
                "A scheduled publish is already pending for this version. Cancel it first.",
                "SCHEDULED_PUBLISH_EXISTS");

        // Utc values pass through unchanged. Local and Unspecified values are converted by
        // ToUniversalTime, which treats Unspecified as local time.
        var scheduledForUtc = request.ScheduledFor.Kind == DateTimeKind.Utc
            ? request.ScheduledFor
            : request.ScheduledFor.ToUniversalTime();

        // Equal counts as too soon. With now at 12:00:00 UTC, 12:01:00 is rejected and 12:01:01 is
        // accepted.
        if (scheduledForUtc <= DateTime.UtcNow.AddMinutes(1))
            throw new ValidationException(
                "Scheduled time must be at least 1 minute in the future.",
                "INVALID_SCHEDULED_TIME");

        long? targetEnvironmentId = null;
        // With an environment, a freeze permission check runs only when that environment freezes
        // its version. Without one, the general publish permission is checked and
        // targetEnvironmentId stays null.
        if (request.EnvironmentPublicId is { } envPublicId)
        {
            var environment = await _projectsModule.GetEnvironmentInProjectAsync(projectId, envPublicId, cancellationToken)
                              ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
            if (environment.FreezesVersion)
                await _freezeGuard.EnsureCanFreezeAsync(environment.Name, cancellationToken);
            targetEnvironmentId = environment.Id;
        }
        else
        {
            await _freezeGuard.EnsureCanPublishAsync(cancellationToken);
        }

        // The notes are written to the version now, not at publish time. Whitespace-only notes
        // skip this update but are still passed unchanged to Create below.
        if (!string.IsNullOrWhiteSpace(request.ReleaseNotes))
        {
            version.UpdateReleaseNotes(request.ReleaseNotes);
            version.SetModified(request.UserId);
        }

        var scheduled = ScheduledPublish.Create(
            version.Id,
            request.PublishTarget,
            scheduledForUtc,
            request.ReleaseNotes,
            request.UserId,
            targetEnvironmentId);

        _dbContext.ScheduledPublishes.Add(scheduled);
        // One save stores both the version's note edit and the new schedule.
        await _dbContext.SaveChangesAsync(cancellationToken);
        return scheduled.PublicId;
    }
}
