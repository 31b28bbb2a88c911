/*
 * Deletes one header from a response component and then tells listeners that the component
 * changed. Handle first calls GetResponseComponentIdAsync, which resolves the project,
 * specification and component within the caller's organization and rejects edits to immutable spec
 * versions, all before anything is removed. The header is then looked up only inside that
 * component, removed and saved. Only after that is an integration event published, carrying the
 * current user's SignalR connection id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseComponentHeader;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteResponseComponentHeaderCommandHandler
    : ICommandHandler<DeleteResponseComponentHeaderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public DeleteResponseComponentHeaderCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task Handle(DeleteResponseComponentHeaderCommand request, CancellationToken cancellationToken)
    {
        // Resolving first means a missing parent or a locked version throws before any row is
        // touched.
        var (componentId, componentSpecVersionId) = await GetResponseComponentIdAsync(
            request.OrganizationId, request.ProjectPublicId,
            request.SpecPublicId, request.ResponseComponentPublicId, cancellationToken);

        // Matching on componentId as well as the header's public id means a header belonging to
        // another component is reported as not found.
        var entity = await _dbContext.ResponseHeaders
            .FirstOrDefaultAsync(rh => rh.PublicId == request.ResponseHeaderPublicId
                && rh.ResponseComponentId == componentId, cancellationToken)
                ?? throw new NotFoundException("Response header not found.", "RESPONSE_HEADER_NOT_FOUND");

        _dbContext.ResponseHeaders.Remove(entity);
        // The save runs before publishing, so if it throws, no event goes out.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Components without a spec version skip the notification, because the event is addressed
        // by the version's public id.
        if (componentSpecVersionId is not null)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == componentSpecVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync on a Guid projection returns Guid.Empty when no version row
            // matches, so no event is published for a missing version.
            if (versionPublicId != Guid.Empty)
            {
                // The event reports the parent component as "updated" rather than the header as
                // deleted.
                await _publisher.Publish(new EntityChangedIntegrationEvent(
                    versionPublicId, "responseComponent",
                    request.ResponseComponentPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Each lookup is scoped by the previous one's internal id, so a public id that exists under
    /// another project or spec is not matched.
    /// </summary>
    private async Task<(long ComponentId, long? SpecVersionId)> GetResponseComponentIdAsync(
        long organizationId, Guid projectPublicId, Guid specPublicId, Guid responseComponentPublicId,
        CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var component = await _dbContext.ResponseComponents
            .Where(rc => rc.PublicId == responseComponentPublicId
                && rc.ApiSpecificationId == spec.Id && !rc.IsDeleted)
            .Select(rc => new { rc.Id, rc.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");

        if (component.SpecVersionId.HasValue)
        {
            var isMutable = await _dbContext.SpecVersions
                .Where(v => v.Id == component.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(ct);
            // If the version row is missing, the projection is null and the edit is allowed; only
            // an existing version with IsMutable false raises the conflict.
            if (isMutable is not null && !isMutable.IsMutable)
                throw new ConflictException(
                    "Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        return (component.Id, component.SpecVersionId);
    }
}
