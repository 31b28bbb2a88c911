/*
 * Deletes a parameter component belonging to one version of an API specification by walking down
 * the ownership chain: the project within the organization, the specification within that project,
 * the version within that specification, and then the component within that spec and version. Each
 * lookup is scoped by the id found in the step before, so a public id from another project, spec
 * or version ends in a not-found error. Only after the change is saved does it publish an
 * integration event naming the version, the entity kind and the action.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateParameterComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteParameterComponent;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameterComponent;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteParameterComponentCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser) : ICommandHandler<DeleteParameterComponentCommand>
{
    public async Task Handle(DeleteParameterComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Projects only the internal id, because the specification's key is all the next queries
        // need for scoping.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // This check runs before the component lookup. A request against a published or deprecated
        // version therefore fails with a conflict even when the component id is unknown.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Rows already flagged IsDeleted are skipped, so repeating the same delete gives
        // PARAMETER_COMPONENT_NOT_FOUND.
        var entity = await dbContext.ParameterComponents
            .FirstOrDefaultAsync(p => p.PublicId == request.ParameterComponentPublicId
                && p.ApiSpecificationId == spec.Id
                && p.SpecVersionId == version.Id
                && !p.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Parameter component not found.", "PARAMETER_COMPONENT_NOT_FOUND");

        entity.Delete(request.DeleterUserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        // This runs after SaveChangesAsync, so nothing is published if saving throws. The caller's
        // SignalR connection id travels with the event.
        await publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "parameterComponent", entity.PublicId, "deleted", currentUser.SignalRConnectionId), cancellationToken);
    }
}
