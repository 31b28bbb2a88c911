/*
 * Creates a response component inside an editable version of an API specification and returns its
 * details. Handle walks a chain of lookups, each scoped by the one before: the project by public
 * id and organization, the specification within that project, the version within that
 * specification, and an optional schema within that specification. A missing link throws NotFound,
 * while a locked version or a live component with the same trimmed name throws Conflict. The
 * entity is saved only after every check passes, and a change event for the version is published
 * after that.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateResponseComponent;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateResponseComponentCommandHandler : ICommandHandler<CreateResponseComponentCommand, ResponseComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// This second context is used only to turn the project public id into the internal id that
    /// scopes the specification lookup.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    /// <summary>
    /// This service supplies the SignalR connection id that goes out with the change event.
    /// </summary>
    private readonly ICurrentUserService _currentUser;

    public CreateResponseComponentCommandHandler(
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

    public async Task<ResponseComponentDetailDto> Handle(CreateResponseComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The anonymous projections here and below load only the columns later steps need, rather
        // than whole entities.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // A version that exists but is not mutable is a conflict rather than not found.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var versionId = version.Id;

        var trimmedName = request.Name.Trim();
        // Names are compared after trimming, so a request named "  Error " clashes with an
        // existing "Error". Soft-deleted components are ignored, so a deleted name can be reused.
        if (await _dbContext.ResponseComponents.AnyAsync(rc => rc.ApiSpecificationId == spec.Id && rc.SpecVersionId == versionId && rc.Name == trimmedName && !rc.IsDeleted, cancellationToken))
        {
            throw new ConflictException(
                $"Response component '{trimmedName}' already exists in this version.",
                "RESPONSE_COMPONENT_EXISTS");
        }

        // Resolve optional schema ref
        long? schemaId = null;
        string? schemaName = null;
        if (request.SchemaPublicId.HasValue)
        {
            // The schema must belong to the same specification and not be deleted. It is not
            // filtered by version.
            var schema = await _dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == spec.Id && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken);
            if (schema == null)
                throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
            schemaId = schema.Id;
            schemaName = schema.Name;
        }

        var rc = ResponseComponent.Create(
            spec.Id,
            request.Name,
            request.Description,
            request.ContentType,
            schemaId,
            schemaJson: request.SchemaJson,
            headers: request.Headers,
            example: request.Example,
            specVersionId: versionId,
            isDeprecated: request.IsDeprecated);
        rc.SetCreated(request.CreatorUserId);
        // The ref path is built from the name as stored on the entity, so a component named
        // NotFound gets "#/components/responses/NotFound".
        rc.SetRefPath($"#/components/responses/{rc.Name}");

        _dbContext.ResponseComponents.Add(rc);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publishing after SaveChangesAsync means no event goes out if the save throws.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "responseComponent",
            rc.PublicId,
            "created",
            _currentUser.SignalRConnectionId), cancellationToken);

        // The schema public id is echoed from the request, and the schema name comes from the
        // lookup above. The row version bytes are sent as Base64, and the header list is always
        // empty.
        return new ResponseComponentDetailDto(
            rc.PublicId,
            rc.Name,
            rc.Description,
            rc.ContentType,
            rc.SchemaJson,
            request.SchemaPublicId,
            schemaName,
            rc.Headers,
            rc.Example,
            rc.CreatedAt,
            rc.ModifiedAt,
            rc.IsDeprecated,
            Convert.ToBase64String(rc.RowVersion),
            new List<ResponseHeaderDto>());
    }
}
