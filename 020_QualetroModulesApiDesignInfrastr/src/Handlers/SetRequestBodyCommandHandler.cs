/*
 * Creates or replaces the single request body on an API endpoint, then writes an audit entry and
 * announces the change for the endpoint's spec version. Handle first resolves the project, spec
 * and endpoint through GetEndpointWithVersionAsync and refuses edits to an immutable version. It
 * then resolves an optional schema and request body component, both limited to the same spec. Next
 * it updates the existing row or adds a new one and saves. Before and after snapshots decide
 * between an "added" entry, an "updated" entry or no entry at all. Project lookup goes through
 * ProjectsDbContext, and every other read and write goes through ApiDesignDbContext.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SetRequestBody;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class SetRequestBodyCommandHandler : ICommandHandler<SetRequestBodyCommand, RequestBodyDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public SetRequestBodyCommandHandler(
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

    /// <summary>
    /// Each not-found and conflict check runs before any entity is changed, so a rejected command
    /// modifies nothing.
    /// </summary>
    public async Task<RequestBodyDto> Handle(SetRequestBodyCommand request, CancellationToken cancellationToken)
    {
        var (endpointId, endpointPublicId, specVersionId, specId) =
            await GetEndpointWithVersionAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // An endpoint with no SpecVersionId skips this check. A version id that matches no row
        // also passes, because sv is then null.
        if (specVersionId.HasValue)
        {
            var sv = await _dbContext.SpecVersions.Where(v => v.Id == specVersionId.Value).Select(v => new { v.IsMutable }).FirstOrDefaultAsync(cancellationToken);
            if (sv is not null && !sv.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        long? resolvedSchemaId = null;
        string? resolvedSchemaName = null;
        if (request.SchemaPublicId.HasValue)
        {
            // Only the query filter named "Branch" is switched off here, so schemas from any
            // branch are found. The spec id condition still keeps the match inside this spec.
            var schema = await _dbContext.Schemas.IgnoreQueryFilters(["Branch"])
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == specId)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
            resolvedSchemaId = schema.Id;
            resolvedSchemaName = schema.Name;
        }

        long? resolvedRbcId = null;
        string? resolvedRbcName = null;
        Guid? resolvedRbcPublicId = null;
        // Starts as the content type sent in the command. A linked component replaces it with its
        // own content type.
        var resolvedContentType = request.ContentType;
        if (request.RequestBodyComponentPublicId.HasValue)
        {
            // Unlike the schema and endpoint lookups, this query keeps every query filter active.
            var rbc = await _dbContext.RequestBodyComponents
                .Where(c => c.PublicId == request.RequestBodyComponentPublicId.Value && c.ApiSpecificationId == specId)
                .Select(c => new { c.Id, c.Name, c.ContentType, c.PublicId })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Request body component not found.", "REQUEST_BODY_COMPONENT_NOT_FOUND");
            resolvedRbcId = rbc.Id;
            resolvedRbcName = rbc.Name;
            resolvedRbcPublicId = rbc.PublicId;
            resolvedContentType = rbc.ContentType;
        }

        // The endpoint id is the only key, so the handler treats each endpoint as having at most
        // one request body.
        var existing = await _dbContext.EndpointRequestBodies.IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(rb => rb.EndpointId == endpointId, cancellationToken);

        // Captured before any mutation so the later comparison sees the stored values. It has the
        // same anonymous shape as newSnapshot, so the fields compare directly.
        var oldSnapshot = existing is null ? null : new
        {
            contentType = existing.ContentType,
            required = existing.Required,
            description = existing.Description,
            schemaJson = existing.SchemaJson,
            example = existing.Example,
        };

        if (existing is not null)
        {
            // Setting the original RowVersion to the client's value makes the save compare against
            // the version the client last read, not the one just loaded.
            if (request.ExpectedRowVersion is not null)
                _dbContext.Entry(existing).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
            // When a schema reference is resolved, inline SchemaJson is passed as null. For
            // example, a command with both SchemaPublicId and SchemaJson keeps only the reference.
            existing.Update(
                resolvedContentType, request.Required, request.Description,
                resolvedSchemaId is not null ? null : request.SchemaJson,
                request.Example, resolvedSchemaId);
            existing.SetExampleFixtureReference(request.ExampleFixtureName, request.ExampleFixturePipe);
            // If no component id is given, any earlier link is removed, so each call replaces the
            // link entirely.
            if (resolvedRbcId.HasValue) existing.LinkRequestBodyComponent(resolvedRbcId.Value);
            else existing.UnlinkRequestBodyComponent();
            existing.SetModified(request.UserId);
        }
        else
        {
            // Create takes no example argument. The same Update call is therefore repeated when
            // the command carries an example.
            existing = EndpointRequestBody.Create(
                endpointId, resolvedContentType, request.Required, request.Description,
                resolvedSchemaId is not null ? null : request.SchemaJson, resolvedSchemaId);
            if (request.Example is not null)
                existing.Update(
                    resolvedContentType, request.Required, request.Description,
                    resolvedSchemaId is not null ? null : request.SchemaJson,
                    request.Example, resolvedSchemaId);
            existing.SetExampleFixtureReference(request.ExampleFixtureName, request.ExampleFixturePipe);
            if (resolvedRbcId.HasValue) existing.LinkRequestBodyComponent(resolvedRbcId.Value);
            existing.SetCreated(request.UserId);
            _dbContext.EndpointRequestBodies.Add(existing);
        }

        // The DTO and the snapshot read the entity after this save, so the RowVersion returned to
        // the client is the one it should send back as ExpectedRowVersion.
        await _dbContext.SaveChangesAsync(cancellationToken);

        var newSnapshot = new
        {
            contentType = existing.ContentType,
            required = existing.Required,
            description = existing.Description,
            schemaJson = existing.SchemaJson,
            example = existing.Example,
        };

        if (oldSnapshot is null)
        {
            // An added body has no old value. The actor label uses the user's name and falls back
            // to the email.
            await _auditTrail.LogAsync(
                _currentUser.GetRequiredOrganizationId(),
                specId, "Endpoint", endpointPublicId,
                "request-body.added",
                request.UserId, _currentUser.Name ?? _currentUser.Email, null,
                JsonSerializer.Serialize(new { newValue = newSnapshot }),
                cancellationToken);
        }
        else
        {
            // Only the five snapshot fields are compared. A change that touches only the schema
            // link, the component link or the fixture reference leaves this list empty and writes
            // no audit entry. For example, a changed description alone gives ["description"].
            var changedFields = new List<string>();
            if (oldSnapshot.contentType != newSnapshot.contentType) changedFields.Add("contentType");
            if (oldSnapshot.required != newSnapshot.required) changedFields.Add("required");
            if (oldSnapshot.description != newSnapshot.description) changedFields.Add("description");
            if (oldSnapshot.schemaJson != newSnapshot.schemaJson) changedFields.Add("schemaJson");
            if (oldSnapshot.example != newSnapshot.example) changedFields.Add("example");

            if (changedFields.Count > 0)
            {
                await _auditTrail.LogAsync(
                    _currentUser.GetRequiredOrganizationId(),
                    specId, "Endpoint", endpointPublicId,
                    "request-body.updated",
                    request.UserId, _currentUser.Name ?? _currentUser.Email,
                    JsonSerializer.Serialize(changedFields),
                    JsonSerializer.Serialize(new { oldValue = oldSnapshot, newValue = newSnapshot }),
                    cancellationToken);
            }
        }

        // Only versioned endpoints publish a change event. The version's public id is loaded
        // because the endpoint lookup returned only its internal id.
        if (specVersionId.HasValue)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync returns the default Guid when no version row matches, and in
            // that case nothing is published.
            if (versionPublicId != Guid.Empty)
                await _publisher.Publish(
                    new EntityChangedIntegrationEvent(
                        versionPublicId, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId),
                    cancellationToken);
        }

        // The schema public id is echoed from the command and is not read back from the entity.
        // RowVersion is Base64-encoded so it travels as text.
        return new RequestBodyDto(
            existing.PublicId, existing.ContentType, existing.Required, existing.Description,
            existing.SchemaJson, existing.Example, request.SchemaPublicId,
            resolvedSchemaName, Convert.ToBase64String(existing.RowVersion),
            resolvedRbcPublicId,
            resolvedRbcName,
            existing.ExampleFixtureName,
            existing.ExampleFixturePipe);
    }

    /// <summary>
    /// Resolves project, then spec, then endpoint, each lookup scoped by its parent's id. A spec or
    /// endpoint from another project therefore raises NotFound. The spec id returned here scopes
    /// the later schema and component lookups.
    /// </summary>
    private async Task<(long EndpointId, Guid EndpointPublicId, long? SpecVersionId, long SpecId)> GetEndpointWithVersionAsync(
        Guid projectPublicId, Guid specPublicId, Guid endpointPublicId,
        CancellationToken ct)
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

        // Only the "Branch" filter is ignored, so endpoints on any branch are found.
        var endpoint = await _dbContext.Endpoints.IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (endpoint.Id, endpoint.PublicId, endpoint.SpecVersionId, spec.Id);
    }
}
