/*
 * Deletes one header from an endpoint response after resolving the route ids through project,
 * specification, endpoint and response, so a header is found only beneath the ids given. The
 * lookup helper also rejects the change when the endpoint's spec version exists and is not
 * mutable. Once the deletion is saved, an audit entry records the removed header's name. If the
 * endpoint belongs to a version, an entity-changed event is then published for that version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseHeader;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteResponseHeaderCommandHandler : ICommandHandler<DeleteResponseHeaderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Projects are read through their own context, separate from the context that holds the
    /// header.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public DeleteResponseHeaderCommandHandler(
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

    public async Task Handle(DeleteResponseHeaderCommand request, CancellationToken cancellationToken)
    {
        // Runs before the header is loaded, so a wrong project, spec, endpoint or response, or an
        // immutable version, throws before anything is removed.
        var (responseId, endpointPublicId, specVersionId, specId, orgId) =
            await GetResponseIdAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, request.ResponsePublicId, cancellationToken);

        // Also matching on the response id means a header id that exists under another response
        // still gives not found.
        var header = await _dbContext.ResponseHeaders
            .FirstOrDefaultAsync(rh => rh.PublicId == request.ResponseHeaderPublicId && rh.EndpointResponseId == responseId, cancellationToken)
            ?? throw new NotFoundException("Response header not found.", "RESPONSE_HEADER_NOT_FOUND");

        // Copies the name before removal; with default serializer options the audit payload
        // becomes {"removed":{"Name":"..."}}.
        var removed = new { header.Name };

        _dbContext.ResponseHeaders.Remove(header);
        // Saving happens before the audit and publish steps, so if the save throws, no audit entry
        // is written and no event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditTrail.LogAsync(
            orgId, specId, "Endpoint", endpointPublicId,
            "response-header.deleted",
            _currentUser.GetRequiredUserId(),
            _currentUser.Name ?? _currentUser.Email,
            null,
            JsonSerializer.Serialize(new { removed }),
            cancellationToken);

        // Endpoints without a version skip publishing entirely.
        if (specVersionId.HasValue)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync on a Guid projection gives Guid.Empty when no version row
            // matches, which skips the event.
            if (versionPublicId != Guid.Empty)
            {
                await _publisher.Publish(
                    new EntityChangedIntegrationEvent(
                        versionPublicId, "endpoint", endpointPublicId, "updated",
                        _currentUser.SignalRConnectionId),
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Each lookup is scoped by the id found one step above, and the first miss throws a not-found
    /// error with its own code.
    /// </summary>
    private async Task<(long responseId, Guid endpointPublicId, long? specVersionId, long specId, long orgId)> GetResponseIdAsync(
        Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, Guid responsePublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Lifts the query filter named Branch, so the endpoint is found however that filter would
        // restrict it; the response lookup does the same.
        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        if (endpoint.SpecVersionId != null)
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(ct);
            // A missing version row yields null and passes; only an existing version with
            // IsMutable false throws a conflict.
            if (version is { IsMutable: false })
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        var response = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Where(r => r.PublicId == responsePublicId && r.EndpointId == endpoint.Id)
            .Select(r => new { r.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        // The version id is returned as is, possibly null, so the handler can decide whether to
        // publish.
        return (response.Id, endpoint.PublicId, endpoint.SpecVersionId, spec.Id, project.OrganizationId);
    }
}
