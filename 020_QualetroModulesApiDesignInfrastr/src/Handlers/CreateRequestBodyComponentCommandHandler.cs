/*
 * Creates a request body component inside an editable version of an API specification. It finds
 * the project from its public id and organization, then the spec within that project and the
 * version within that spec. It rejects the request if the version is immutable, if a non-deleted
 * component with the same trimmed name already exists in that version, or if a referenced schema
 * is not in the same spec. After saving, it publishes a change event that carries the caller's
 * SignalR connection id, then returns a detail DTO built from the saved entity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateRequestBodyComponent;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Uses two database contexts: ProjectsDbContext only resolves the project id, and all reads and
/// writes for the component go through ApiDesignDbContext.
/// </summary>
public class CreateRequestBodyComponentCommandHandler : ICommandHandler<CreateRequestBodyComponentCommand, RequestBodyComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public CreateRequestBodyComponentCommandHandler(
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

    public async Task<RequestBodyComponentDetailDto> Handle(CreateRequestBodyComponentCommand request, CancellationToken cancellationToken)
    {
        // The spec query below is filtered by this project id, so a spec public id from another
        // project gives SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Scoped to the spec id, so a version from a different spec also gives VERSION_NOT_FOUND;
        // only Id and IsMutable are loaded.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var versionId = version.Id;
        var trimmedName = request.Name.Trim();

        // Soft-deleted components do not count, so a deleted name can be reused. For example, a
        // request name of " Orders " is checked as "Orders".
        var exists = await _dbContext.RequestBodyComponents
            .AnyAsync(rbc =>
                rbc.ApiSpecificationId == spec.Id &&
                rbc.SpecVersionId == versionId &&
                rbc.Name == trimmedName &&
                !rbc.IsDeleted,
                cancellationToken);

        if (exists)
            throw new ConflictException($"Request body component '{trimmedName}' already exists in this version.", "REQUEST_BODY_COMPONENT_EXISTS");

        // Both stay null when no SchemaPublicId is sent, so the entity gets no schema id and the
        // DTO gets a null schema name.
        long? resolvedSchemaId = null;
        string? resolvedSchemaName = null;
        if (request.SchemaPublicId.HasValue)
        {
            // Validate schema exists and belongs to the same spec
            var schema = await _dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value
                    && s.ApiSpecificationId == spec.Id
                    && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken);

            if (schema is null)
                throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");

            resolvedSchemaId = schema.Id;
            resolvedSchemaName = schema.Name;
        }

        var entity = RequestBodyComponent.Create(
            spec.Id,
            request.Name,
            request.Required,
            request.Description,
            request.ContentType,
            resolvedSchemaId,
            request.SchemaJson,
            request.Example,
            versionId,
            null,
            request.IsDeprecated);
        entity.SetCreated(request.CreatorUserId);
        // The path is built from entity.Name after Create, so a component named CreateUser gets
        // "#/components/requestBodies/CreateUser".
        entity.SetRefPath($"#/components/requestBodies/{entity.Name}");

        _dbContext.RequestBodyComponents.Add(entity);
        // The save comes before Publish, so if saving throws, no event is sent and listeners never
        // hear about an unsaved component.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event is keyed by the version's public id and tagged "requestBodyComponent" and
        // "created", so listeners can tell which version changed.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId, "requestBodyComponent", entity.PublicId,
            "created", _currentUser.SignalRConnectionId), cancellationToken);

        // The schema public id is echoed from the request rather than read from the entity, and
        // RowVersion is sent as Base64.
        return new RequestBodyComponentDetailDto(
            entity.PublicId,
            entity.Name,
            entity.Required,
            entity.Description,
            entity.ContentType,
            entity.SchemaJson,
            request.SchemaPublicId,
            resolvedSchemaName,
            entity.Example,
            entity.CreatedAt,
            entity.ModifiedAt,
            entity.IsDeprecated,
            Convert.ToBase64String(entity.RowVersion));
    }
}
