/*
 * Cancels a pending scheduled publish after resolving it through a chain of ownership lookups: the
 * project public id to its internal id, then the specification inside that project, then the
 * version inside that specification, then the scheduled publish inside that version. Each lookup
 * filters on the parent's internal id, so a public id that exists under a different parent is
 * reported as not found. Only a publish still in Pending status can be cancelled; any other status
 * raises a conflict. The change is persisted by one SaveChangesAsync call at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CancelScheduledPublish;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CancelScheduledPublishCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : ICommandHandler<CancelScheduledPublishCommand>
{
    public async Task Handle(CancelScheduledPublishCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // Verify the version belongs to this spec
        var version = await dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        var scheduledPublish = await dbContext.ScheduledPublishes
            .FirstOrDefaultAsync(s => s.PublicId == request.ScheduledPublishPublicId && s.SpecVersionId == version.Id, cancellationToken);

        if (scheduledPublish is null)
        {
            throw new NotFoundException("Scheduled publish not found.", "SCHEDULED_PUBLISH_NOT_FOUND");
        }

        // Checked before Cancel so that an already cancelled or otherwise non-pending entry is
        // refused with a conflict rather than changed again.
        if (scheduledPublish.Status != Domain.Enums.ScheduledPublishStatus.Pending)
        {
            throw new ConflictException(
                "Only pending scheduled publishes can be cancelled.",
                "SCHEDULED_PUBLISH_NOT_PENDING");
        }

        scheduledPublish.Cancel(request.UserId);

        // Cancel only changes the loaded entity in memory; this save is what writes the
        // cancellation to the database.
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
