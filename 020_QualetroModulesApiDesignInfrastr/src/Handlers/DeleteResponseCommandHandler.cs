/*
 * Handles a command that deletes one response of an endpoint. It first resolves the project,
 * specification and endpoint from their public ids, and refuses the change if the endpoint's
 * version is not mutable. It then calls the response's Delete method, saves, and writes an audit
 * entry holding the old values. For an endpoint tied to a version, it also publishes a change
 * event. The audit and the event come after the save, so neither happens if the save throws.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponse;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteResponseCommandHandler : ICommandHandler<DeleteResponseCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public DeleteResponseCommandHandler(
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

    public async Task Handle(DeleteResponseCommand request, CancellationToken cancellationToken)
    {
        var (endpointId, endpointPublicId, apiSpecificationId, specVersionId) = await GetEndpointWithVersionAsync(
            request.ProjectPublicId, 
            request.SpecPublicId, 
            request.EndpointPublicId, 
            cancellationToken);

        // An endpoint without a version skips this check. A version row that cannot be found also
        // passes, because only an explicit IsMutable of false throws.
        if (specVersionId is not null)
        {
            var versionMutable = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);
            if (versionMutable is { IsMutable: false })
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // Only the filter named "Branch" is disabled; any other query filters still apply.
        // Matching on the resolved endpoint id means a response public id that belongs to another
        // endpoint gives not found.
        var response = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(r => r.PublicId == request.ResponsePublicId && r.EndpointId == endpointId, cancellationToken)
            ?? throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        // These values are captured before Delete runs, so the audit records the response as it
        // was. They are serialized below under the key "old".
        var oldValues = new
        {
            response.StatusCode,
            response.Description,
            response.ContentType
        };
            
        response.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The new-values argument is null because nothing remains after the deletion. The actor
        // name falls back to the email when the user has no name.
        await _auditTrail.LogAsync(
            _currentUser.GetRequiredOrganizationId(),
            apiSpecificationId,
            "Endpoint",
            endpointPublicId,
            "response.deleted",
            request.DeleterUserId,
            _currentUser.Name ?? _currentUser.Email,
            null,
            JsonSerializer.Serialize(new { old = oldValues}),
            cancellationToken);

        if (specVersionId.HasValue)
        {
            // FirstOrDefaultAsync returns Guid.Empty when no version row matches, which is why the
            // check below skips publishing in that case.
            var publicVersionId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            if (publicVersionId != Guid.Empty)
            {
                // The event reports the endpoint as updated, not the response as deleted. It
                // carries the caller's SignalR connection id.
                await _publisher.Publish(new EntityChangedIntegrationEvent(
                    publicVersionId, 
                    "endpoint", 
                    endpointPublicId, 
                    "updated",
                    _currentUser.SignalRConnectionId), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Each lookup is scoped to the id found by the one before it, so a specification or endpoint
    /// from another project gives not found. SpecVersionId is null for an endpoint without a
    /// version.
    /// </summary>
    private async Task<(long EndpointId, Guid EndpointPublicId, long ApiSpecificationId, long? SpecVersionId)> GetEndpointWithVersionAsync(Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
            
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var data = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.ApiSpecificationId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (data.Id, data.PublicId, data.ApiSpecificationId, data.SpecVersionId);
    }
}
