/*
 * Moves one API specification version from draft to review. It resolves the project, then the
 * specification within that project, then the version within that specification, raising not-found
 * at the first missing level and a conflict if the version is not a draft. After saving, it
 * publishes a change event and then a lifecycle event. A failure of the lifecycle event is only
 * logged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.SubmitSpecVersionForReview;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class SubmitSpecVersionForReviewCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser,
    ILogger<SubmitSpecVersionForReviewCommandHandler> logger)
    : ICommandHandler<SubmitSpecVersionForReviewCommand>
{
    public async Task Handle(SubmitSpecVersionForReviewCommand request, CancellationToken cancellationToken)
    {
        // Only the internal id and organization id are read, since later steps need just these for
        // scoping and the lifecycle event.
        var project = await projectsDbContext.Projects.Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);
        if (project is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Filtering on the project's id means a specification belonging to another project gives
        // not-found, even if its public id matches.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The full entity is loaded and tracked so that the status change below is picked up by
        // SaveChangesAsync.
        var version = await dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);
        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (version.Status != VersionStatus.Draft)
            throw new ConflictException("Only draft versions can be submitted for review.", "VERSION_NOT_DRAFT");

        // Changing the status and setting the modifier happen in memory and are written together
        // by the single save below.
        version.SubmitForReview();
        version.SetModified(request.ModifierUserId);

        await dbContext.SaveChangesAsync(cancellationToken);
        // This publish is outside the try, so if it throws, the command fails even though the
        // status change is already saved.
        await publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "specVersion",
            version.PublicId,
            "submitted",
            currentUser.SignalRConnectionId), cancellationToken);

        // The status change is already saved, so a failure here is logged and does not fail the
        // command.
        try
        {
            // The name is used first, then the email, then the literal "Unknown" if both are null.
            var actorName = currentUser.Name ?? currentUser.Email ?? "Unknown";
            await publisher.Publish(
                ApiDesignLifecycleEvent.VersionStatusChanged(
                    project.OrganizationId,
                    project.Id,
                    request.ProjectPublicId,
                    request.ModifierUserId,
                    actorName,
                    spec.PublicId,
                    spec.Name,
                    version.PublicId,
                    version.VersionNumber,
                    "draft",
                    "review"),
                cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to publish lifecycle event for version submit for review");
        }
    }
}
