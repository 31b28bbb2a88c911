/*
 * Creates a header component inside a mutable version of an API specification and returns its
 * details. Handle first checks the schema type, then resolves the project, specification and
 * version in turn, each lookup scoped by the id found before it. It then rejects a duplicate name
 * and optionally links a schema from the same version. Only after the new entity is saved does it
 * publish a change event and build the response DTO.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderComponent;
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

public class CreateHeaderComponentCommandHandler
    : ICommandHandler<CreateHeaderComponentCommand, HeaderComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public CreateHeaderComponentCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher, ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<HeaderComponentDetailDto> Handle(
        CreateHeaderComponentCommand request,
        CancellationToken cancellationToken)
    {
        // The parse ignores case, so "Integer" or "INTEGER" both give the same SchemaType value as
        // "integer".
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
            throw new ValidationException($"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.", "INVALID_SCHEMA_TYPE");

        // The project is looked up through both its public id and the organization id, so the
        // specification query below only searches within that project.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the internal Id is projected, because later queries need nothing else from the
        // specification.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The version must belong to the specification found above; IsMutable is read so that
        // changes to fixed versions are refused before any write.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var versionId = version.Id;
        // The duplicate check compares the trimmed name and skips soft-deleted rows, so the name
        // of a deleted header can be used again in the same version.
        var trimmedName = request.Name.Trim();
        var duplicate = await _dbContext.HeaderComponents.AnyAsync(
            h => h.ApiSpecificationId == spec.Id
                && h.SpecVersionId == versionId
                && h.Name == trimmedName
                && !h.IsDeleted,
            cancellationToken);

        if (duplicate)
            throw new ConflictException($"Header component '{trimmedName}' already exists in this version.", "HEADER_COMPONENT_EXISTS");

        // Both values stay null when no schema public id is supplied, leaving the header unlinked
        // and the response's schema name null.
        long? resolvedSchemaId = null;
        string? resolvedSchemaName = null;
        if (request.SchemaPublicId is { } schemaPublicId)
        {
            // The schema lookup is scoped to both the specification and the version, so a header
            // can only link a schema from its own version.
            var linkedSchema = await _dbContext.Schemas
                .Where(s => s.PublicId == schemaPublicId && s.ApiSpecificationId == spec.Id && s.SpecVersionId == versionId && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Linked schema not found.", "SCHEMA_NOT_FOUND");
            resolvedSchemaId = linkedSchema.Id;
            resolvedSchemaName = linkedSchema.Name;
        }

        var headerComponent = HeaderComponent.Create(
            spec.Id,
            request.Name,
            schemaType,
            request.Required,
            request.Description,
            request.SchemaFormat,
            resolvedSchemaId,
            request.Example,
            request.DefaultValue,
            request.IsDeprecated,
            specVersionId: version.Id);

        headerComponent.SetCreated(request.CreatorUserId);
        // The ref path is built from the entity's Name after Create, so a header named
        // "X-Request-Id" gets "#/components/headers/X-Request-Id".
        headerComponent.SetRefPath($"#/components/headers/{headerComponent.Name}");

        _dbContext.HeaderComponents.Add(headerComponent);
        // Saving comes before publishing, so listeners are only told about a component that has
        // already been stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event names the version, the entity kind and the action, and carries the caller's
        // SignalR connection id.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "headerComponent",
            headerComponent.PublicId,
            "created",
            _currentUser.SignalRConnectionId), cancellationToken);

        // The schema type is lowercased to match the accepted input, so Integer is returned as
        // "integer". The schema public id is echoed from the request, and RowVersion is sent as
        // Base64 text.
        return new HeaderComponentDetailDto(
            headerComponent.PublicId,
            headerComponent.Name,
            headerComponent.Required,
            headerComponent.Description,
            headerComponent.SchemaType.ToString().ToLowerInvariant(),
            headerComponent.SchemaFormat,
            request.SchemaPublicId,
            resolvedSchemaName,
            headerComponent.Example,
            headerComponent.DefaultValue,
            headerComponent.IsDeprecated,
            headerComponent.CreatedAt,
            headerComponent.ModifiedAt,
            Convert.ToBase64String(headerComponent.RowVersion));
    }
}
