/*
 * Updates one response header of an endpoint response, after resolving the project, specification,
 * endpoint and response from their public ids. Handle first calls GetResponseIdAsync, which walks
 * that ownership chain across the projects and API design contexts, returns internal ids, and
 * rejects endpoints whose spec version is not mutable. It then loads the header scoped to the
 * resolved response, validates the schema type, applies the update and saves. Before/after
 * snapshots decide whether an audit entry is written. Endpoints tied to a spec version also
 * trigger an endpoint-changed integration event.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseHeader;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateResponseHeaderCommandHandler : ICommandHandler<UpdateResponseHeaderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public UpdateResponseHeaderCommandHandler(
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
    /// Saving happens before auditing and publishing, so a failed save produces neither an audit
    /// entry nor an event.
    /// </summary>
    public async Task Handle(UpdateResponseHeaderCommand request, CancellationToken cancellationToken)
    {
        var (responseId, endpointPublicId, specVersionId, specId, orgId) = await GetResponseIdAsync(
            request.ProjectPublicId,
            request.SpecPublicId,
            request.EndpointPublicId,
            request.ResponsePublicId,
            cancellationToken);

        // Matching on EndpointResponseId as well as the public id means a header that belongs to a
        // different response is reported as not found. A missing header is reported before an
        // invalid schema type is.
        var responseHeader = await _dbContext.ResponseHeaders
            .FirstOrDefaultAsync(
                rh => rh.PublicId == request.ResponseHeaderPublicId &&
                      rh.EndpointResponseId == responseId,
                cancellationToken)
            ?? throw new NotFoundException("Response header not found.", "RESPONSE_HEADER_NOT_FOUND");

        // Parsing ignores case, so "string" and "STRING" both map to the same SchemaType member.
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
            throw new ValidationException("Invalid SchemaType.", "INVALID_SCHEMA_TYPE");

        // The snapshot must be taken before Update, because Update changes the tracked entity in
        // place. SchemaType is stored as its name so that comparison and JSON both use readable
        // text.
        var before = new
        {
            name = responseHeader.Name,
            schemaType = responseHeader.SchemaType.ToString(),
            required = responseHeader.Required,
            description = responseHeader.Description,
            schemaFormat = responseHeader.SchemaFormat,
            example = responseHeader.Example
        };

        responseHeader.Update(
            request.Name,
            schemaType,
            request.Required,
            request.Description,
            request.SchemaFormat,
            request.Example);

        await _dbContext.SaveChangesAsync(cancellationToken);

        var after = new
        {
            name = responseHeader.Name,
            schemaType = responseHeader.SchemaType.ToString(),
            required = responseHeader.Required,
            description = responseHeader.Description,
            schemaFormat = responseHeader.SchemaFormat,
            example = responseHeader.Example
        };

        // Each field is compared on its own so the audit records exactly which ones changed.
        var changedFields = new List<string>();
        if (before.name        != after.name)        changedFields.Add("name");
        if (before.schemaType  != after.schemaType)  changedFields.Add("schemaType");
        if (before.required    != after.required)    changedFields.Add("required");
        if (before.description != after.description) changedFields.Add("description");
        if (before.schemaFormat != after.schemaFormat) changedFields.Add("schemaFormat");
        if (before.example     != after.example)     changedFields.Add("example");

        // Resending identical values leaves the list empty, so no audit entry is written for a
        // no-op update.
        if (changedFields.Count > 0)
        {
            var changedFieldsJson = JsonSerializer.Serialize(changedFields);
            // Details carry the header name at top level, plus both full snapshots for later
            // diffing.
            var valueSnapshot = JsonSerializer.Serialize(new {
                name         = after.name,
                before,
                after
            });

            await _auditTrail.LogAsync(
                orgId,
                specId,
                entityType:  "Endpoint",
                entityPublicId: endpointPublicId,
                action:      "response-header.updated",
                actorUserId:   _currentUser.GetRequiredUserId(),
                actorUserName: _currentUser.Name ?? _currentUser.Email,
                changedFields: changedFieldsJson,
                details: valueSnapshot,
                cancellationToken);
        }

        // Only endpoints attached to a spec version publish. The event names the endpoint, not the
        // header, as the changed entity.
        if (specVersionId.HasValue)
        {
            var specVersionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync yields Guid.Empty when no version row exists, so a dangling
            // version id skips publishing instead of sending an empty id.
            if (specVersionPublicId != Guid.Empty)
                await _publisher.Publish(new EntityChangedIntegrationEvent(specVersionPublicId, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }
    }

    /// <summary>
    /// Returns internal ids for the header query, the audit entry and the event. It throws
    /// NotFoundException at the first missing link and ConflictException for an immutable version.
    /// </summary>
    private async Task<(long ResponseId, Guid EndpointPublicId, long? SpecVersionId, long SpecId, long OrgId)> GetResponseIdAsync(
        Guid projectPublicId,
        Guid specPublicId,
        Guid endpointPublicId,
        Guid responsePublicId,
        CancellationToken ct)
    {
        // The project comes from the separate projects context. Its OrganizationId is carried
        // through for the audit entry.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Constraining to project.Id makes a spec from another project count as not found.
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

        if (endpoint.SpecVersionId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(ct);
            // If the version row is missing, the property pattern does not match and no conflict
            // is raised. Only an existing version with IsMutable false blocks the update.
            if (version is { IsMutable: false })
                throw new ConflictException(
                    "Published or deprecated versions cannot be modified.",
                    "VERSION_IMMUTABLE");
        }

        var response = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Where(r => r.PublicId == responsePublicId && r.EndpointId == endpoint.Id)
            .Select(r => new { r.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        return (response.Id, endpoint.PublicId, endpoint.SpecVersionId, spec.Id, project.OrganizationId);
    }
}
