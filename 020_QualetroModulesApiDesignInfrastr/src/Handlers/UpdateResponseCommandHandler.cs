/*
 * Updates one response of an API endpoint and records what changed. Handle resolves the project,
 * specification and endpoint from public ids through GetEndpointWithVersionAsync, then refuses
 * writes to an immutable spec version, a missing response or a status code already used on the
 * endpoint. It resolves any requested schema or response component, applies the client's expected
 * row version, mutates the response and saves it. After the save it writes an audit entry only
 * when snapshot fields differ, publishes a change event when the endpoint belongs to a spec
 * version, and returns the row version as it stands after saving.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponse;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateResponseCommandHandler : ICommandHandler<UpdateResponseCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// A separate context, used only to turn the project's public id into its internal id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly MediatR.IPublisher _publisher;

    public UpdateResponseCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IAuditTrailService auditTrail, ICurrentUserService currentUser, MediatR.IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task<ConcurrencyResult> Handle(UpdateResponseCommand request, CancellationToken cancellationToken)
    {
        // Lookup endpoint via EF Core
        var (endpointId, endpointPublicId, specVersionId, specId) = await GetEndpointWithVersionAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // Mutability gate — only mutable versions (or no version at all) allow writes
        if (specVersionId.HasValue)
        {
            // Only IsMutable is read; if the version row is not found the gate below lets the
            // write through.
            var versionStatus = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);

            if (versionStatus != null && !versionStatus.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // Find existing response
        var response = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(r => r.PublicId == request.ResponsePublicId && r.EndpointId == endpointId, cancellationToken)
            ?? throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        // Check if new status code conflicts with another response
        var statusCodeConflict = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(r => r.EndpointId == endpointId && r.StatusCode == request.StatusCode && r.Id != response.Id, cancellationToken);

        // The response's own row is excluded, so saving with an unchanged status code passes;
        // moving a response from 200 to 404 fails when another response on the endpoint already
        // has 404, across branches because the Branch filter is off.
        if (statusCodeConflict)
            throw new ConflictException($"Response with status code {request.StatusCode} already exists.", "RESPONSE_EXISTS");

        // Holds the Id of the schema row found, and stays null when the request names no schema.
        long? schemaVersionId = null;
        if (request.SchemaPublicId.HasValue)
        {
            // The lookup is scoped to the endpoint's specification, so a schema from another
            // specification reports not found.
            var schema = await _dbContext.Schemas
                .IgnoreQueryFilters(["Branch"])
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == specId)
                .Select(s => new { s.Id })
                .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
            schemaVersionId = schema.Id;
        }

        long? responseComponentVersionId = null;
        if (request.ResponseComponentPublicId.HasValue)
        {
            // Unlike the other lookups, this one keeps every query filter switched on.
            var responseComponent = await _dbContext.ResponseComponents
                .Where(rc => rc.PublicId == request.ResponseComponentPublicId.Value && rc.ApiSpecificationId == specId)
                .Select(rc => new { rc.Id })
                .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");
            responseComponentVersionId = responseComponent.Id;
        }

        // Update properties
        _dbContext.Entry(response).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        // Update changes the entity in place, so the old values must be copied before it runs to
        // be diffed afterwards.
        var before = new
        {
            statusCode = response.StatusCode,
            description = response.Description,
            contentType = response.ContentType,
            schemaJson = response.SchemaJson,
            example = response.Example,
            headers = response.Headers
        };

        // A schema reference wins over inline JSON: when both are sent, SchemaJson is stored as
        // null and only the reference is kept.
        response.Update(
            request.StatusCode,
            request.Description,
            request.ContentType,
            schemaVersionId != null ? null : request.SchemaJson,
            request.Example,
            request.Headers,
            schemaVersionId);
        response.SetExampleFixtureReference(request.ExampleFixtureName, request.ExampleFixturePipe);
        // Omitting the component id clears any existing link, so callers must resend it on every
        // update to keep it.
        if (responseComponentVersionId != null)
            response.LinkResponseComponent(responseComponentVersionId.Value);
        else
            response.UnlinkResponseComponent();
        response.SetModified(request.ModifierUserId);
        // When RowVersion is configured as a concurrency token, the original value set above makes
        // this save compare against the version the client last read, not the one just loaded.
        await _dbContext.SaveChangesAsync(cancellationToken);

        var after = new
        {
            statusCode = response.StatusCode,
            description = response.Description,
            contentType = response.ContentType,
            schemaJson = response.SchemaJson,
            example = response.Example,
            headers = response.Headers
        };

        // The names come from nameof on the anonymous type, so they are the camelCase keys. The
        // fixture reference, the component link and the schema reference are not in the snapshot,
        // so changing only those writes no audit entry.
        var changedFields = new List<string>();
        if (before.statusCode != after.statusCode) changedFields.Add(nameof(before.statusCode));
        if (before.description != after.description) changedFields.Add(nameof(before.description));
        if (before.contentType != after.contentType) changedFields.Add(nameof(before.contentType));
        if (before.schemaJson != after.schemaJson) changedFields.Add(nameof(before.schemaJson));
        if (before.example != after.example) changedFields.Add(nameof(before.example));
        if (before.headers != after.headers) changedFields.Add(nameof(before.headers));

        if (changedFields.Count > 0)
        {
            // Auditing runs after the save has completed, so if it throws, the response update
            // stays saved. Details hold a JSON array of changed names; the payload holds
            // statusCode, before and after.
            await _auditTrail.LogAsync(
                _currentUser.GetRequiredOrganizationId(),
                specId,
                nameof(Qualetro.Modules.ApiDesign.Domain.Entities.Endpoint),
                endpointPublicId,
                "response.updated",
                request.ModifierUserId,
                _currentUser.Name ?? _currentUser.Email,
                JsonSerializer.Serialize(changedFields),
                JsonSerializer.Serialize(new { statusCode = after.statusCode, before, after }),
                cancellationToken);
        }

        // Endpoints with no spec version get no change event. The event carries the version's
        // public id, which takes a second query.
        if (specVersionId.HasValue)
        {
            var specVersionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            if (specVersionPublicId != Guid.Empty)
            {
                // The current SignalR connection id travels with the event.
                await _publisher.Publish(new EntityChangedIntegrationEvent(specVersionPublicId, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
            }
        }

        // The row version read after saving is returned, for the client to send as
        // ExpectedRowVersion on its next update.
        return new ConcurrencyResult(response.RowVersion);
    }

    /// <summary>
    /// Each lookup is scoped to the one before it, so ids that belong to another project or
    /// specification end in NotFoundException rather than a match. Only the endpoint query turns
    /// the Branch filter off.
    /// </summary>
    private async Task<(long Id, Guid PublicId, long? SpecVersionId, long SpecId)> GetEndpointWithVersionAsync(Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, CancellationToken ct)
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

        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        // The internal ids serve the later queries, and the public id serves the audit entry and
        // the event.
        return (endpoint.Id, endpoint.PublicId, endpoint.SpecVersionId, spec.Id);
    }
}
