/*
 * Deletes one request body component from an editable spec version, then announces the change. It
 * resolves the project, specification, version and component in turn, each lookup scoped by the
 * ids found before it. A missing record raises a not-found error and a non-mutable version raises
 * a conflict, both before anything is changed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteRequestBodyComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteRequestBodyComponentCommandHandler : ICommandHandler<DeleteRequestBodyComponentCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public DeleteRequestBodyComponentCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher, ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task Handle(DeleteRequestBodyComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering on the resolved project id means a specification from another project is
        // reported as not found.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);
        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        // Checked before the component lookup, so an immutable version yields the conflict even
        // when the component id does not exist.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // The IsDeleted filter makes an already deleted component report not found instead of
        // being deleted again.
        var entity = await _dbContext.RequestBodyComponents
            .FirstOrDefaultAsync(rbc =>
                rbc.PublicId == request.RequestBodyComponentPublicId &&
                rbc.ApiSpecificationId == spec.Id &&
                rbc.SpecVersionId == version.Id &&
                !rbc.IsDeleted, cancellationToken);
        if (entity is null)
            throw new NotFoundException("Request body component not found.", "REQUEST_BODY_COMPONENT_NOT_FOUND");

        entity.Delete(request.DeleterUserId);
        // Saving first means the event goes out only after the deletion is persisted; a failed
        // save throws and nothing is published.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event is keyed by the version's public id and carries the current user's SignalR
        // connection id.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId, "requestBodyComponent", entity.PublicId, "deleted", _currentUser.SignalRConnectionId), cancellationToken);
    }
}
