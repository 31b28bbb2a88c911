/*
 * Restores a soft-deleted endpoint inside a mutable API specification version, then writes an
 * audit entry and publishes a change event. The lookups narrow step by step: the project is
 * resolved from its public id and organization, the spec must belong to that project, the version
 * to that spec, and the endpoint to both. A missing item at any step throws NotFoundException, and
 * a non-mutable version throws ConflictException before the endpoint is read. Saving comes before
 * the audit log and the event, so both run only after the restore is stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreEndpoint;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RestoreEndpointCommandHandler : ICommandHandler<RestoreEndpointCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;

    public RestoreEndpointCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
    }

    public async Task Handle(RestoreEndpointCommand request, CancellationToken cancellationToken)
    {
        // Every later query is scoped through this internal project id, so a spec public id from
        // another project yields SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only Id and Name are projected, so the spec row is read without being loaded as a
        // tracked entity.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Checked before the endpoint lookup, so an immutable version gives VERSION_IMMUTABLE even
        // when the endpoint id is wrong.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Find the deleted endpoint. IgnoreQueryFilters is needed because the
        // soft-deleted row would otherwise be filtered out of the query.
        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.PublicId == request.EndpointPublicId &&
                                      e.ApiSpecificationId == spec.Id &&
                                      e.SpecVersionId == (long?)version.Id &&
                                      e.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Deleted endpoint not found.", "ENDPOINT_NOT_FOUND");

        // The endpoint is tracked, so the changes made by Restore are written by the
        // SaveChangesAsync call below.
        endpoint.Restore();

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit entry is keyed by the internal spec id, and the actor name falls back to the
        // email when Name is null.
        await _auditTrail.LogAsync(
            request.OrganizationId,
            spec.Id,
            "Endpoint",
            endpoint.PublicId,
            "restored",
            request.RestorerUserId,
            _currentUser.Name ?? _currentUser.Email,
            cancellationToken: cancellationToken);

        // The event reports the action as "updated", not "restored", and passes the caller's
        // SignalR connection id along with it.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "endpoint",
            endpoint.PublicId,
            "updated",
            _currentUser.SignalRConnectionId), cancellationToken);
    }
}
