/*
 * Deletes one shared-component usage from an API specification, after resolving the project within
 * the caller's organization and confirming that the specification belongs to that project and the
 * usage to that specification. When the usage is tied to a spec version, a "deleted" change event
 * is published once the removal is saved. The event carries the caller's SignalR connection id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UnlinkSharedComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UnlinkSharedComponentCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser)
    : ICommandHandler<UnlinkSharedComponentCommand>
{
    public async Task Handle(UnlinkSharedComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Filtering on projectId means a spec public id from another project is treated as not
        // found. Only Id is loaded.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Matching on spec.Id makes a usage under a different spec fail with USAGE_NOT_FOUND.
        var usage = await dbContext.SharedComponentUsages
            .Where(u => u.PublicId == request.UsagePublicId && u.ApiSpecificationId == spec.Id)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Shared component usage not found.", "USAGE_NOT_FOUND");

        // Any usage without a SharedSchemaId is reported as a response component.
        var componentType = usage.SharedSchemaId.HasValue ? "schema" : "responseComponent";
        var componentPublicId = usage.PublicId;
        var specVersionId = usage.SpecVersionId;

        Guid? specVersionPublicId = null;
        if (specVersionId.HasValue)
        {
            // If no version row matches, this stays null and no event is sent.
            specVersionPublicId = await dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => (Guid?)v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        dbContext.SharedComponentUsages.Remove(usage);
        // Saving before publishing keeps listeners from hearing of a delete that failed to
        // persist.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Usages with no version, or with an unresolved one, are removed without notification.
        if (specVersionPublicId != null)
        {
            await publisher.Publish(new EntityChangedIntegrationEvent(
                specVersionPublicId.Value, componentType, componentPublicId,
                "deleted", currentUser.SignalRConnectionId), cancellationToken);
        }
    }
}
