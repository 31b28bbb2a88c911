/*
 * Deletes the request body of one endpoint, addressed by public ids of project, specification and
 * endpoint, and refuses when the endpoint's spec version is not mutable.
 * GetEndpointWithVersionAsync first turns the public ids into internal ids. The handler then
 * checks the version and calls Delete on the body before saving. After the save it writes an audit
 * entry holding the removed fields, then publishes a change event keyed by the version's public
 * id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteRequestBody;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteRequestBodyCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IAuditTrailService auditTrail,
    ICurrentUserService currentUser,
    IPublisher publisher)
    : ICommandHandler<DeleteRequestBodyCommand>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;
    private readonly IAuditTrailService _auditTrail = auditTrail;
    private readonly ICurrentUserService _currentUser = currentUser;
    private readonly IPublisher _publisher = publisher;

    public async Task Handle(DeleteRequestBodyCommand request, CancellationToken cancellationToken)
    {
        var (endpointId, endpointPublicId, specificationId, specVersionId) = await GetEndpointWithVersionAsync(
            request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // Guard: reject if parent version is not mutable
        if (specVersionId.HasValue)
        {
            // Endpoints with no spec version skip this guard. A version id that matches no row
            // also passes, because only a version that is found and not mutable throws.
            var version = await _dbContext.SpecVersions.Where(v => v.Id == specVersionId.Value).Select(v => new { v.IsMutable }).FirstOrDefaultAsync(cancellationToken);
            if (version is not null && !version.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The "Branch" query filter is bypassed, so the body is matched by endpoint id alone. If
        // several rows match, only the first is deleted.
        var requestBody = await _dbContext.EndpointRequestBodies
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(rb => rb.EndpointId == endpointId, cancellationToken)
            ?? throw new NotFoundException("Request body not found.", "REQUEST_BODY_NOT_FOUND");

        // The fields are copied before Delete so the audit entry records the values the body had
        // when it was removed.
        var deletedSnapshot = new { requestBody.ContentType, requestBody.Required, requestBody.Description };
        requestBody.Delete(request.DeleterUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
        // The actor's display name falls back to the email when Name is null.
        await _auditTrail.LogAsync(
            _currentUser.GetRequiredOrganizationId(), specificationId, "Endpoint", endpointPublicId,
            "request-body.deleted", request.DeleterUserId, _currentUser.Name ?? _currentUser.Email,
            details: JsonSerializer.Serialize(new { requestBody = deletedSnapshot }), cancellationToken: cancellationToken);
        if (specVersionId.HasValue)
        {
            // PublicId is a Guid, so FirstOrDefaultAsync yields Guid.Empty when no version row
            // matches, and the check below then skips the event.
            var version = await _dbContext.SpecVersions.Where(v => v.Id == specVersionId.Value).Select(v => v.PublicId).FirstOrDefaultAsync(cancellationToken);
            if (version != Guid.Empty)
                await _publisher.Publish(new EntityChangedIntegrationEvent(version, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }
    }

    /// <summary>
    /// Each lookup is scoped by its parent: the spec must belong to the project and the endpoint to
    /// the spec. A miss at any level throws NotFoundException with its own code, so a valid
    /// endpoint id under the wrong spec reports ENDPOINT_NOT_FOUND.
    /// </summary>
    private async Task<(long endpointId, Guid endpointPublicId, long specificationId, long? specVersionId)> GetEndpointWithVersionAsync(
        Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var endpoint = await _dbContext.Endpoints.IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.ApiSpecificationId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (endpoint.Id, endpoint.PublicId, endpoint.ApiSpecificationId, endpoint.SpecVersionId);
    }
}
