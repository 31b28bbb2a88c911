/*
 * Deletes one endpoint from a mutable version of an API specification within a project. Handle
 * resolves the project, specification, version and endpoint in turn, each lookup narrowed by the
 * previous one's id, and throws not-found or conflict errors before anything changes. After the
 * deletion is saved, it writes an audit entry with the endpoint's prior values. It then publishes
 * a change notification carrying the caller's SignalR connection id, followed by two lifecycle
 * events. Failures of the two lifecycle events are logged and swallowed, so they never fail the
 * deletion.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpoint;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteEndpointCommandHandler : ICommandHandler<DeleteEndpointCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<DeleteEndpointCommandHandler> _logger;

    public DeleteEndpointCommandHandler(ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        ILogger<DeleteEndpointCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Each lookup filters on the parent's internal id, so a public id that belongs to another
    /// project, specification or version gives not found instead of a match.
    /// </summary>
    public async Task Handle(DeleteEndpointCommand request, CancellationToken cancellationToken)
    {
        // Resolve project
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve spec
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);
        if (version == null) throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        // Only versions with IsMutable set accept edits, and this is checked before the endpoint
        // is loaded.
        if (!version.IsMutable) throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Resolve endpoint
        var endpoint = await _dbContext.Endpoints.IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(e => e.PublicId == request.EndpointPublicId && e.ApiSpecificationId == spec.Id && e.SpecVersionId == version.Id, cancellationToken);
        // The lookup above skips the query filter named Branch and returns a tracked entity, so
        // the changes Delete makes are picked up by SaveChangesAsync.
        if (endpoint == null) throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        // Captured before Delete so the audit's Old block holds the endpoint's values as loaded,
        // with Method as its enum name.
        var oldValuesLog = new { endpoint.Path, Method = endpoint.Method.ToString(), endpoint.Summary, endpoint.OperationId };
        endpoint.Delete(request.DeleterUserId);

        // Saving comes before auditing and publishing, so if it throws nothing is logged or
        // announced.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditTrail.LogAsync(request.OrganizationId, spec.Id, "Endpoint", endpoint.PublicId, "deleted",
            request.DeleterUserId, _currentUser.Name ?? _currentUser.Email, null, JsonSerializer.Serialize(new { Old = oldValuesLog }), cancellationToken);

        // This publish sits outside any try block, so an exception here reaches the caller even
        // though the deletion is already saved.
        await _publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "endpoint", endpoint.PublicId, "deleted", _currentUser.SignalRConnectionId), cancellationToken);

        // Integration event: endpoint deleted
        try
        {
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.EndpointDeleted(
                    request.OrganizationId, projectId, request.ProjectPublicId, request.DeleterUserId, actorName,
                    request.SpecPublicId, spec.Name, request.VersionPublicId, endpoint.PublicId,
                    endpoint.Method.ToString().ToUpperInvariant(), endpoint.Path, endpoint.Summary),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Only logged: the deletion stays committed and the draft change event below is still
            // attempted.
            _logger.LogError(ex, "Failed to publish lifecycle event for endpoint deletion");
        }

        try
        {
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // A method whose enum name is Delete gives DELETE here, used both in the message text
            // and as a separate argument.
            var method = endpoint.Method.ToString().ToUpperInvariant();
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SpecDraftChanged(
                    request.OrganizationId, projectId, request.DeleterUserId, actorName,
                    request.SpecPublicId, spec.Name, spec.Id, version.Id, endpoint.Id,
                    "endpoint-removed", isSafeChange: true, $"{method} {endpoint.Path} was removed.",
                    endpoint.Path, method),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish draft change event for deleted endpoint {EndpointId}", endpoint.Id);
        }

    }
}
