/*
 * Adds a parameter to an endpoint of an API specification in a project and returns it as a DTO.
 * The endpoint is found through the project, spec and endpoint public ids. The add is refused if
 * the endpoint's version is immutable or if the name and location pair already exists on the
 * endpoint. A schema from the same specification may be linked. The parameter is saved first, then
 * audited from the saved values, and then a change event is published for the endpoint's version.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.AddParameter;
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

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class AddParameterCommandHandler : ICommandHandler<AddParameterCommand, ParameterDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public AddParameterCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IAuditTrailService auditTrail, ICurrentUserService currentUser, IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task<ParameterDto> Handle(AddParameterCommand request, CancellationToken cancellationToken)
    {
        var endpoint = await GetEndpointAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // The version check runs only for endpoints attached to a version. If the version row is
        // not found, the query returns null and the add goes ahead, as for a mutable version.
        if (endpoint.SpecVersionId.HasValue)
        {
            var isMutable = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);

            if (isMutable != null && !isMutable.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // Check duplicate
        var exists = await _dbContext.EndpointParameters.IgnoreQueryFilters(["Branch"])
            .AnyAsync(p => p.EndpointId == endpoint.Id
                && p.Name == request.Name
                && p.In == request.In, cancellationToken);

        // Parameters are unique by name and location, so "id" in query and "id" in path can both
        // exist on one endpoint. The lookup ignores the "Branch" query filter, so a parameter
        // excluded by that filter still counts as a duplicate.
        if (exists)
            throw new ConflictException($"Parameter '{request.Name}' in '{request.In}' already exists.", "PARAMETER_EXISTS");

        long? schemaId = null;
        if (request.SchemaPublicId.HasValue)
        {
            // The cast to long? makes a missing schema come back as null rather than 0, so the ??
            // can throw. Matching on ApiSpecificationId means a schema id from another
            // specification is reported as not found.
            schemaId = await _dbContext.Schemas.IgnoreQueryFilters(["Branch"])
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == endpoint.ApiSpecificationId)
                .Select(s => (long?)s.Id)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
        }

        // Create takes only the core fields. Format, example and default value are set afterwards
        // through Update.
        var parameter = EndpointParameter.Create(
            endpointId: endpoint.Id,
            name: request.Name,
            location: request.In,
            schemaType: request.SchemaType,
            required: request.Required,
            description: request.Description);

        // Apply extended metadata via Update
        if (request.SchemaFormat != null || request.Example != null || request.DefaultValue != null)
        {
            // Update needs the full set of values, so the core fields are passed again unchanged.
            // The call is skipped when format, example and default value are all null.
            parameter.Update(
                request.Name, request.In, request.SchemaType, request.Required,
                request.Description, request.SchemaFormat, request.Example,
                request.DefaultValue, false);
        }

        if (schemaId.HasValue)
            parameter.LinkSchema(schemaId.Value);

        // The creator comes from the command, while the audit actor name below comes from the
        // current user service.
        parameter.SetCreated(request.CreatorUserId);

        _dbContext.EndpointParameters.Add(parameter);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit entry is keyed to the specification and the endpoint, not to the parameter. It
        // passes null before the serialized new state, and enums are written as their names.
        await _auditTrail.LogAsync(_currentUser.GetRequiredOrganizationId(), endpoint.ApiSpecificationId, "Endpoint",
            endpoint.PublicId, "parameter.added", request.CreatorUserId, _currentUser.Name ?? _currentUser.Email, null,
            JsonSerializer.Serialize(new
            {
                Parameter = new
                {
                    parameter.Name,
                    In = parameter.In.ToString(),
                    SchemaType = parameter.SchemaType.ToString(),
                    parameter.Required,
                    parameter.Description,
                    parameter.SchemaFormat,
                    parameter.Example,
                    parameter.DefaultValue,
                    parameter.SchemaId
                }
            }), cancellationToken);

        // The version's public id is loaded in a second query. The event is skipped if the version
        // is gone or its id is Guid.Empty. The event marks the whole endpoint as "updated" and
        // carries the caller's SignalR connection id.
        if (endpoint.SpecVersionId.HasValue)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => (Guid?)v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            if (versionPublicId != null && versionPublicId != Guid.Empty)
                await _publisher.Publish(new EntityChangedIntegrationEvent(versionPublicId.Value, "endpoint", endpoint.PublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }

        // The row version is Base64-encoded so it can travel as a string in the DTO.
        return new ParameterDto(
            parameter.PublicId,
            parameter.Name,
            parameter.In,
            parameter.Description,
            parameter.Required,
            parameter.SchemaType,
            parameter.SchemaFormat,
            parameter.Example,
            parameter.DefaultValue,
            parameter.IsDeprecated,
            parameter.SortOrder,
            null,
            null,
            Convert.ToBase64String(parameter.RowVersion),
            null);
    }

    /// <summary>
    /// Each public id is looked up only within its parent: project, then spec within that project,
    /// then endpoint within that spec. A missing level throws its own NotFound code. The project is
    /// read through the projects DbContext, and only the endpoint lookup ignores the "Branch"
    /// filter.
    /// </summary>
    private async Task<Endpoint> GetEndpointAsync(Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, CancellationToken ct)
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
            .FirstOrDefaultAsync(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id, ct);

        return endpoint ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
    }
}
