/*
 * Creates a parameter component inside an editable version of an API specification and returns its
 * detail view. The handler parses the location and schema type text, resolves the project through
 * the Projects context, then looks up the specification, the version and an optional linked
 * schema, each scoped to the record found before it. After a duplicate check on name and location,
 * it builds the entity, saves it, publishes a change event carrying the caller's SignalR
 * connection id, and maps the entity to a DTO. The event is published only after the save returns,
 * so a failed save raises no event.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateParameterComponent;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateParameterComponentCommandHandler : ICommandHandler<CreateParameterComponentCommand, ParameterComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public CreateParameterComponentCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<ParameterComponentDetailDto> Handle(CreateParameterComponentCommand request, CancellationToken cancellationToken)
    {
        // Parsing ignores case, so "Query", "query" and "QUERY" all give the same location.
        if (!Enum.TryParse<ParameterLocation>(request.Location, true, out var location))
        {
            throw new ValidationException($"Invalid parameter location '{request.Location}'. Must be one of: path, query, header, cookie.", "INVALID_PARAMETER_LOCATION");
        }

        if (!Enum.TryParse<SchemaType>(request.SchemaType, true, out var schemaType))
        {
            throw new ValidationException($"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.", "INVALID_SCHEMA_TYPE");
        }

        // Resolve tenancy via Projects module composition.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);
        
        // Find the target API specification inside the target project
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // The lookup filters by project, so a specification id from another project fails here the
        // same way as an unknown id.
        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Find the version scoped to the specification
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // An existing version that is not mutable stops the request before any write.
        if (!version.IsMutable)
        {
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        var versionId = version.Id;
        // The duplicate check compares this trimmed form, so a request named " limit " collides
        // with an existing "limit".
        var trimmedName = request.Name.Trim();

        // Validate uniqueness constraint for name and location within the version
        var exists = await _dbContext.ParameterComponents
            .AnyAsync(
                p => p.ApiSpecificationId == spec.Id &&
                     p.SpecVersionId == versionId &&
                     p.Name == trimmedName &&
                     (int)p.In == (int)location &&
                     !p.IsDeleted,
                cancellationToken);

        if (exists)
        {
            throw new ConflictException(
                $"Parameter component '{trimmedName}' with location '{request.Location}' already exists in this version.",
                "PARAMETER_COMPONENT_EXISTS");
        }

        // Resolve optional schema id
        long? resolvedSchemaId = null;
        string? schemaName = null;
        // The linked schema is matched within the specification, not the version, and must not be
        // soft-deleted; an unknown or deleted schema id fails the whole request.
        if (request.SchemaPublicId.HasValue)
        {
            var schemaRef = await _dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == spec.Id && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken);

            if (schemaRef == null)
            {
                throw new NotFoundException("Linked schema not found.", "SCHEMA_NOT_FOUND");
            }

            resolvedSchemaId = schemaRef.Id;
            schemaName = schemaRef.Name;
        }

        var parameterComponent = ParameterComponent.Create(
            apiSpecificationId: spec.Id,
            name: request.Name,
            location: location,
            schemaType: schemaType,
            required: request.Required,
            description: request.Description,
            schemaFormat: request.SchemaFormat,
            schemaId: resolvedSchemaId,
            example: request.Example,
            defaultValue: request.DefaultValue,
            isDeprecated: request.IsDeprecated,
            specVersionId: versionId);

        parameterComponent.SetCreated(request.CreatorUserId);
        // The reference path uses the entity's stored Name, so a component named "limit" gets
        // "#/components/parameters/limit".
        parameterComponent.SetRefPath($"#/components/parameters/{parameterComponent.Name}");

        _dbContext.ParameterComponents.Add(parameterComponent);

        // The parse, lookup and duplicate checks above all run before this single save, so a
        // failed check writes nothing.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event is keyed by the version's public id, so it reaches whatever listens on that
        // version, and it carries the caller's SignalR connection id.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "parameterComponent",
            parameterComponent.PublicId,
            "created",
            _currentUser.SignalRConnectionId), cancellationToken);

        // Enum values are sent as lowercase names, for example Query becomes "query". The schema
        // id is echoed from the request rather than read back, and RowVersion is sent as Base64
        // text.
        return new ParameterComponentDetailDto(
            parameterComponent.PublicId,
            parameterComponent.Name,
            parameterComponent.In.ToString().ToLowerInvariant(),
            parameterComponent.Required,
            parameterComponent.Description,
            parameterComponent.SchemaType.ToString().ToLowerInvariant(),
            parameterComponent.SchemaFormat,
            request.SchemaPublicId,
            schemaName,
            parameterComponent.Example,
            parameterComponent.DefaultValue,
            parameterComponent.IsDeprecated,
            parameterComponent.CreatedAt,
            parameterComponent.ModifiedAt,
            Convert.ToBase64String(parameterComponent.RowVersion));
    }
}
