/*
 * Deletes a header component owned at project level, then publishes a project-scoped change event.
 * Unlike the version-bound components, there is no specification, version or mutability check. The
 * component is found directly by its public id, the project id and the Project owner level.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteProjectHeaderComponent;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderComponent;

public class DeleteProjectHeaderComponentCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser) : ICommandHandler<DeleteProjectHeaderComponentCommand>
{
    public async Task Handle(DeleteProjectHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Because of the OwnerLevel filter, a component with this public id but owned at another
        // level is reported as not found here. Already-deleted rows are skipped as well.
        var component = await dbContext.HeaderComponents
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderComponentPublicId
                && h.ProjectId == projectId
                && h.OwnerLevel == HeaderComponentOwnerLevel.Project
                && !h.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        component.Delete(request.DeleterUserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        // This is published only after the save succeeds. It is keyed by the project's public id
        // and the component's public id.
        await publisher.Publish(
            new ProjectHeaderComponentChangedEvent(request.ProjectPublicId, component.PublicId, "deleted", currentUser.SignalRConnectionId),
            cancellationToken);
    }
}
