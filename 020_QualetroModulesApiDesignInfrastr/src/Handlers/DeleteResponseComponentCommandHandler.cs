/*
 * Deletes a response component from an API specification version, then announces the change. The
 * handler narrows the lookup step by step: the project comes from its public id and organization,
 * then the specification within that project, then the version within that specification, then the
 * component within both. Any missing level throws NotFoundException before anything is changed.
 * The deletion is saved first and only then published as an integration event, so a failed save
 * sends no event.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteResponseComponentCommandHandler : ICommandHandler<DeleteResponseComponentCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public DeleteResponseComponentCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task Handle(DeleteResponseComponentCommand request, CancellationToken cancellationToken)
    {
        // The resolved internal project id scopes the specification query, so a specification
        // belonging to another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the Id is projected, so no specification entity is loaded or tracked.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Validate version
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId
                     && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // An immutable version throws ConflictException before the component is even loaded, so
        // nothing is modified or saved.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // The full entity is loaded and tracked because Delete changes it; the !IsDeleted filter
        // makes an already deleted component report not found.
        var rc = await _dbContext.ResponseComponents
            .FirstOrDefaultAsync(rc => rc.PublicId == request.ResponseComponentPublicId
                                    && rc.ApiSpecificationId == spec.Id
                                    && rc.SpecVersionId == version.Id
                                    && !rc.IsDeleted, cancellationToken);

        if (rc == null)
            throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");

        rc.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event carries the version public id and the caller's SignalR connection id alongside
        // the component id and the "deleted" action.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "responseComponent",
            rc.PublicId,
            "deleted",
            _currentUser.SignalRConnectionId), cancellationToken);
    }
}
