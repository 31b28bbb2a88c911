/*
 * Unlinks a response header from its header component inside one project's API specification, then
 * records the change. The handler finds the project by public id, then the specification within
 * that project, then the header. The header must belong either to an endpoint response of that
 * specification or to a response component of it, and any miss throws NotFoundException. After
 * saving, it looks up the header's endpoint to write an audit entry. When that endpoint has a spec
 * version, it also publishes an entity-changed event keyed by that version's public id.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UnlinkResponseHeader;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UnlinkResponseHeaderCommandHandler : ICommandHandler<UnlinkResponseHeaderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to turn the project public id into its internal id and organization id; every
    /// other query goes through the API design context.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public UnlinkResponseHeaderCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task Handle(UnlinkResponseHeaderCommand request, CancellationToken cancellationToken)
    {
        // Only Id and OrganizationId are projected; the spec query below filters on project.Id, so
        // a spec public id from another project also ends in SPEC_NOT_FOUND.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new Qualetro.Shared.Exceptions.NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // 1. Get Specification
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new Qualetro.Shared.Exceptions.NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // 2. Get Response Header with safety checks (e.g. ensure it belongs to this spec tree)
        var responseHeader = await _dbContext.ResponseHeaders
            .Where(rh => rh.PublicId == request.ResponseHeaderPublicId && 
                   ((rh.EndpointResponseId != null && _dbContext.EndpointResponses.Any(r => r.Id == rh.EndpointResponseId && _dbContext.Endpoints.Any(e => e.Id == r.EndpointId && e.ApiSpecificationId == spec.Id)))
                 || (rh.ResponseComponentId != null && _dbContext.ResponseComponents.Any(rc => rc.Id == rh.ResponseComponentId && rc.ApiSpecificationId == spec.Id))))
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new Qualetro.Shared.Exceptions.NotFoundException("Response header not found.", "RESPONSE_HEADER_NOT_FOUND");

        // 3. Unlink (Detach Component)
        responseHeader.UnlinkHeaderComponent();
        // The save happens before the audit and event steps, so if logging or publishing throws,
        // the unlink is already stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // 4. Optional: Log Audit
        var endpointData = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Where(r => r.Id == responseHeader.EndpointResponseId)
            .Join(_dbContext.Endpoints, r => r.EndpointId, e => e.Id, (r, e) => new { e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken);

        // A header attached only through a response component has a null EndpointResponseId, so
        // the join finds no row and neither the audit entry nor the event is produced.
        if (endpointData != null && endpointData.PublicId != Guid.Empty)
        {
            // The old value is null and the new value is the header name as JSON, e.g.
            // {"Name":"X-Rate-Limit"}; the actor falls back to the email when Name is null.
            await _auditTrail.LogAsync(
                project.OrganizationId,
                spec.Id,
                "Endpoint",
                endpointData.PublicId,
                "response-header.unlinked",
                _currentUser.GetRequiredUserId(),
                _currentUser.Name ?? _currentUser.Email,
                null,
                JsonSerializer.Serialize(new { responseHeader.Name }),
                cancellationToken);

            if (endpointData.SpecVersionId.HasValue)
            {
                var versionPublicId = await _dbContext.SpecVersions
                    .Where(v => v.Id == endpointData.SpecVersionId.Value)
                    .Select(v => v.PublicId)
                    .FirstOrDefaultAsync(cancellationToken);

                // FirstOrDefaultAsync on a Guid projection returns Guid.Empty when no version row
                // matches, so a missing version skips publishing instead of throwing.
                if (versionPublicId != Guid.Empty)
                {
                    await _publisher.Publish(
                        new EntityChangedIntegrationEvent(
                            versionPublicId,
                            "endpoint",
                            endpointData.PublicId,
                            "updated",
                            _currentUser.SignalRConnectionId),
                        cancellationToken);
                }
            }
        }
    }
}
