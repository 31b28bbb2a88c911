/*
 * Soft-deletes a header component in an editable spec version, then announces the change. Handle
 * walks a chain of scoped lookups: the project ID comes from the project public ID and
 * organization, the spec must belong to that project, and the version must belong to that spec and
 * be mutable. The header itself must match the spec, the version and still be undeleted. The
 * header is saved before the integration event is published.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteHeaderComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteHeaderComponentCommandHandler : ICommandHandler<DeleteHeaderComponentCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public DeleteHeaderComponentCommandHandler(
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

    public async Task Handle(DeleteHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering by projectId keeps a spec public ID from reaching a spec in another project,
        // and projecting only Id avoids loading the whole entity.
        var spec = await _dbContext.ApiSpecifications.Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // This runs after the null check, so an unknown version gives NotFound rather than
        // Conflict.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // The header is loaded as a tracked entity, not a projection, so the change made by Delete
        // is stored by SaveChangesAsync. A header that is already deleted is filtered out, so
        // deleting it again gives NotFound.
        var header = await _dbContext.HeaderComponents
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderComponentPublicId
                && h.ApiSpecificationId == spec.Id
                && h.SpecVersionId == version.Id
                && !h.IsDeleted, cancellationToken);
        if (header == null) throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        header.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // This is awaited after the save, so if saving throws, no event is published.
        await _publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "headerComponent", header.PublicId, "deleted", _currentUser.SignalRConnectionId), cancellationToken);
    }
}
