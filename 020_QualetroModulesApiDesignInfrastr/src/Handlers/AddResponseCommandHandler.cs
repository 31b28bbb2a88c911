/*
 * Adds a response for one status code to an endpoint of an API specification. The handler resolves
 * the project, then the spec, then the endpoint, from their public ids. It rejects the request if
 * the endpoint's spec version is immutable or the status code is already used on that endpoint. It
 * optionally resolves a schema and a response component from the same spec, then saves the new
 * response. Afterwards it writes an audit entry and, for endpoints tied to a version, publishes a
 * change event before returning the DTO.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Application.Commands.AddResponse;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class AddResponseCommandHandler : ICommandHandler<AddResponseCommand, ResponseDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// The projects context is used only to turn the project public id into its internal id, which
    /// scopes the spec lookup.
    /// </summary>
    private readonly Qualetro.Modules.Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public AddResponseCommandHandler(
        ApiDesignDbContext dbContext,
        Qualetro.Modules.Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext,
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

    public async Task<ResponseDto> Handle(AddResponseCommand request, CancellationToken cancellationToken)
    {
        // A null specVersionId means the endpoint is not tied to a version. In that case both the
        // mutability check below and the change event at the end are skipped.
        var (endpointId, endpointPubId, specVersionId, specId) = await GetEndpointWithVersionAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        if (specVersionId.HasValue)
        {
            var version = await _dbContext.SpecVersions.Where(v => v.Id == specVersionId.Value).Select(v => new { v.IsMutable }).FirstOrDefaultAsync(cancellationToken);
            // The handler throws only when the version row is found and reports IsMutable as
            // false.
            if (version != null && !version.IsMutable)
            {
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
            }
        }

        // Duplicate check
        var exists = await _dbContext.EndpointResponses.IgnoreQueryFilters(new[] { "Branch" })
            .AnyAsync(r => r.EndpointId == endpointId && r.StatusCode == request.StatusCode, cancellationToken);
        
        // The query bypasses the filter named "Branch", so a response that this filter would hide
        // still counts as a duplicate status code.
        if (exists)
        {
            throw new ConflictException($"Response with status code {request.StatusCode} already exists.", "RESPONSE_EXISTS");
        }

        long? schemaId = null;
        string? schemaName = null;
        if (request.SchemaPublicId.HasValue)
        {
            // The schema must belong to the same specification as the endpoint. A public id from
            // another spec ends in SCHEMA_NOT_FOUND rather than a cross-spec link.
            var schemaData = await _dbContext.Schemas.IgnoreQueryFilters(new[] { "Branch" })
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == specId)
                .Select(s => new { s.Id, s.Name }).FirstOrDefaultAsync(cancellationToken);
            
            var schema = schemaData ?? throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
            schemaId = schema.Id;
            schemaName = schema.Name;
        }

        long? componentId = null;
        Guid? componentPubId = null;
        string? componentName = null;
        if (request.ResponseComponentPublicId.HasValue)
        {
            // Like the schema lookup, this is limited to components of the endpoint's
            // specification, but it runs with the default query filters applied.
            var compData = await _dbContext.ResponseComponents.Where(rc => rc.PublicId == request.ResponseComponentPublicId.Value && rc.ApiSpecificationId == specId)
                .Select(rc => new { rc.Id, rc.PublicId, rc.Name }).FirstOrDefaultAsync(cancellationToken);
            
            var component = compData ?? throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");
            componentId = component.Id;
            componentPubId = component.PublicId;
            componentName = component.Name;
        }

        // When a schema reference resolved, the inline SchemaJson is dropped. For example, a
        // request carrying both a schema id and JSON stores only the reference.
        var response = Qualetro.Modules.ApiDesign.Domain.Entities.EndpointResponse.Create(
            endpointId,
            request.StatusCode,
            request.Description,
            request.ContentType,
            schemaId == null ? request.SchemaJson : null,
            schemaId);

        // Create takes no example or headers, so Update reapplies every field together with them.
        // It runs only when at least one of the two was sent.
        if (request.Example != null || request.Headers != null)
        {
            response.Update(request.StatusCode, request.Description, request.ContentType, schemaId == null ? request.SchemaJson : null, request.Example, request.Headers, schemaId);
        }

        if (componentId.HasValue) response.LinkResponseComponent(componentId.Value);
        response.SetCreated(request.CreatorUserId);
        _dbContext.EndpointResponses.Add(response);
        // The audit entry and the event come after this save. If either of them fails, the
        // response is already stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The entry is recorded against the parent endpoint, not the response. The actor name
        // falls back to the email, the before value is null, and the after value is a JSON
        // snapshot.
        await _auditTrail.LogAsync(_currentUser.GetRequiredOrganizationId(), specId, nameof(Domain.Entities.Endpoint), endpointPubId, "response.added", 
            request.CreatorUserId,
            _currentUser.Name ?? _currentUser.Email,
            null, System.Text.Json.JsonSerializer.Serialize(new 
            { 
                Response = new 
                { 
                    response.StatusCode, 
                    response.Description, 
                    response.ContentType,
                    SchemaName = schemaName,
                    ComponentName = componentName
                } 
            }), cancellationToken);

        // Real-time collaborative sync
        if (specVersionId.HasValue)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync yields Guid.Empty when the version row is missing, and in that
            // case no event is published.
            if (versionPublicId != Guid.Empty)
            {
                // Collaborators viewing the version are told the endpoint was "updated". The
                // caller's SignalR connection id is passed along with it.
                await _publisher.Publish(new EntityChangedIntegrationEvent(
                    versionPublicId,
                    "endpoint",
                    endpointPubId,
                    "updated",
                    _currentUser.SignalRConnectionId), cancellationToken);
            }
        }

        // The schema public id is echoed from the request. RowVersion is sent as Base64, and the
        // structured header list is always empty here.
        return new ResponseDto(
            response.PublicId,
            response.StatusCode,
            response.Description,
            response.ContentType,
            response.SchemaJson,
            response.Example,
            response.Headers,
            request.SchemaPublicId,
            schemaName,
            Convert.ToBase64String(response.RowVersion),
            componentPubId,
            componentName,
            new List<ResponseHeaderDto>());
    }


    /// <summary>
    /// Each level is matched only inside its parent: a spec must belong to the project, and an
    /// endpoint to the spec. A missing link throws NotFoundException with its own code. Endpoint
    /// lookup ignores the "Branch" filter.
    /// </summary>
    private async Task<(long EndpointId, Guid EndpointPublicId, long? SpecVersionId, long SpecId)> GetEndpointWithVersionAsync(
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

        var endpointData = await _dbContext.Endpoints.IgnoreQueryFilters(new[] { "Branch" })
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct);
        
        var endpoint = endpointData ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (endpoint.Id, endpoint.PublicId, endpoint.SpecVersionId, spec.Id);
    }
}
