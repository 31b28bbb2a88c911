/*
 * Adds a header to one endpoint response in an API specification and returns it as a DTO. Handle
 * first calls GetResponseWithSpecAsync, which walks project, specification, endpoint and response
 * and rejects versions that are not mutable. It then checks the schema type, places the header
 * after the existing ones and optionally links a header component. Once the header is saved it
 * writes an audit entry against the endpoint, and it publishes a change event only when the
 * endpoint belongs to a spec version.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.AddResponseHeader;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles the add-response-header command with one save and no retries; any lookup or validation
/// failure throws before anything is written.
/// </summary>
public class AddResponseHeaderCommandHandler : ICommandHandler<AddResponseHeaderCommand, ResponseHeaderDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// The project lives in the Projects module's own context, so the first lookup goes there and
    /// every later query runs on the ApiDesign context.
    /// </summary>
    private readonly Qualetro.Modules.Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;
    public AddResponseHeaderCommandHandler(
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

    public async Task<ResponseHeaderDto> Handle(AddResponseHeaderCommand request, CancellationToken cancellationToken)
    {
        // This runs first so that a missing parent or an immutable version stops the command
        // before any query or write for the header itself.
        var ctx = await GetResponseWithSpecAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, request.ResponsePublicId, cancellationToken);
        var responseId = ctx.ResponseId;
        var specVersionId = ctx.SpecVersionId;
        var specId = ctx.SpecId;
        var projectId = ctx.ProjectId;
        var orgId = ctx.OrgId;

        // The match ignores case, so "string" and "STRING" both parse; an unknown name fails with
        // INVALID_SCHEMA_TYPE.
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaTypeVal))
            throw new ValidationException("Invalid SchemaType.", "INVALID_SCHEMA_TYPE");

        // Casting to int? makes MaxAsync return null when the response has no headers yet, instead
        // of throwing on an empty sequence.
        var maxSort = await _dbContext.ResponseHeaders
            .Where(rh => rh.EndpointResponseId == responseId)
            .MaxAsync(rh => (int?)rh.SortOrder, cancellationToken);
        // New headers go last: with no headers the order is (-1)+1 = 0, and with a current maximum
        // of 2 it is 3.
        var effectiveSortOrder = (maxSort ?? -1) + 1;

        long? linkedComponentId = null;
        Guid? linkedComponentPublicId = null;
        string? linkedComponentName = null;
        if (request.HeaderComponentPublicId.HasValue)
        {
            // A component can be linked if it is not deleted and belongs to this specification,
            // this project or this organization; any other id throws HEADER_COMPONENT_NOT_FOUND.
            var comp = await _dbContext.HeaderComponents
                .Where(hc => hc.PublicId == request.HeaderComponentPublicId.Value
                    && !hc.IsDeleted
                    && (hc.ApiSpecificationId == specId || hc.ProjectId == projectId || hc.OrganizationId == orgId))
                .Select(hc => new { hc.Id, hc.PublicId, hc.Name })
                .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");
            linkedComponentId = comp.Id;
            linkedComponentPublicId = comp.PublicId;
            linkedComponentName = comp.Name;
        }

        // The header hangs directly off the endpoint response, so responseComponentId stays null.
        var header = ResponseHeader.Create(
            endpointResponseId: responseId,
            responseComponentId: null,
            name: request.Name,
            schemaType: schemaTypeVal,
            required: request.Required,
            description: request.Description,
            schemaFormat: request.SchemaFormat,
            example: request.Example,
            headerComponentId: linkedComponentId,
            sortOrder: effectiveSortOrder);

        _dbContext.ResponseHeaders.Add(header);
        // The audit entry and the event below run only after this save succeeds; if it throws,
        // neither is recorded.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Audit trail — log against the Endpoint level (closest to the response)
        await _auditTrail.LogAsync(
            organizationId: orgId,
            apiSpecificationId: specId,
            entityType: "Endpoint",
            entityPublicId: ctx.EndpointPublicId,
            action: "response-header.added",
            actorUserId: _currentUser.GetRequiredUserId(),
            actorUserName: _currentUser.Name ?? _currentUser.Email,
            changedFields: null,
            details: JsonSerializer.Serialize(new
            {
                header = new
                {
                    name = header.Name,
                    schemaType = header.SchemaType.ToString(),
                    @required = header.Required,
                    description = header.Description,
                    linkedComponentName
                }
            }),
            cancellationToken: cancellationToken);

        // Endpoints without a spec version publish no event.
        if (specVersionId.HasValue)
        {
            var specPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync gives Guid.Empty when no version row matches, and in that case
            // no event is published.
            if (specPublicId != Guid.Empty)
            {
                await _publisher.Publish(
                    new Qualetro.Modules.ApiDesign.Domain.Events.EntityChangedIntegrationEvent(
                        SpecVersionPublicId: specPublicId,
                        EntityType: "endpoint",
                        EntityPublicId: ctx.EndpointPublicId,
                        ChangeType: "updated",
                        InitiatingConnectionId: _currentUser.SignalRConnectionId),
                    cancellationToken);
            }
        }

        // The DTO gives the schema type in lower case, so String becomes "string", while the audit
        // details keep the enum's own casing.
        return new ResponseHeaderDto(header.PublicId, header.Name, header.Required, header.SchemaType.ToString().ToLowerInvariant(), header.SchemaFormat, header.Description, header.Example, linkedComponentPublicId, linkedComponentName, header.SortOrder);
    }

    /// <summary>
    /// Each lookup is limited to the id of its parent, so a public id that belongs to another
    /// project, spec or endpoint gives NotFound rather than crossing scopes. The ids it returns
    /// feed the queries, audit and event in Handle.
    /// </summary>
    private async Task<(long ResponseId, Guid EndpointPublicId, long? SpecVersionId, long SpecId, long ProjectId, long OrgId)> GetResponseWithSpecAsync(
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

        // The query filter named "Branch" is switched off here and for the response lookup, so
        // that filter does not hide these rows.
        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        // Only versioned endpoints are checked for mutability; if the version row is missing, the
        // check passes and the command goes on.
        if (endpoint.SpecVersionId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(ct);
            if (version != null && !version.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        var response = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Where(r => r.PublicId == responsePublicId && r.EndpointId == endpoint.Id)
            .Select(r => new { r.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        // OrgId comes from the project and scopes both the component lookup and the audit entry.
        return (response.Id, endpoint.PublicId, endpoint.SpecVersionId, spec.Id, project.Id, project.OrganizationId);
    }
}
