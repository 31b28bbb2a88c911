/*
 * Updates one header component inside a still-editable version of an API specification and returns
 * its refreshed details. Handle checks the schema type first, then resolves the project,
 * specification, version and component in turn, each scoped to the one before it, and fails with a
 * not-found or conflict error at the first step that does not match. It then rejects a duplicate
 * name within the version, optionally links a schema, applies the changes through the entity and
 * saves. Only after a successful save does it publish a change event that carries the caller's
 * SignalR connection id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateHeaderComponent;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateHeaderComponentCommandHandler : ICommandHandler<UpdateHeaderComponentCommand, HeaderComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public UpdateHeaderComponentCommandHandler(
        ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<HeaderComponentDetailDto> Handle(UpdateHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        // Parsing ignores case, so "String" and "string" both pass, and the check runs before any
        // database query.
        if (!Enum.TryParse<SchemaType>(request.SchemaType, true, out var schemaType))
            throw new ValidationException($"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.", "INVALID_SCHEMA_TYPE");

        // This project id scopes the specification lookup, so a specification that belongs to
        // another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the Id is projected because later queries need nothing else from the specification.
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
        // A version that exists but is not mutable is reported as a conflict rather than as not
        // found.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var headerComponent = await _dbContext.HeaderComponents
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderComponentPublicId && h.ApiSpecificationId == spec.Id && h.SpecVersionId == version.Id && !h.IsDeleted, cancellationToken);
        if (headerComponent == null)
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        // EF Core compares a concurrency token's original value on save, so setting it to the
        // client's expected value means a row changed since the client read it fails the save
        // instead of being overwritten.
        _dbContext.Entry(headerComponent).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        var trimmedName = request.Name.Trim();
        // The component itself is excluded, so keeping its current name is allowed, and
        // soft-deleted rows are ignored; renaming to "X-Trace" while another live "X-Trace" exists
        // in the same version throws.
        var duplicate = await _dbContext.HeaderComponents
            .AnyAsync(h => h.ApiSpecificationId == spec.Id && h.SpecVersionId == version.Id && h.Name == trimmedName && h.Id != headerComponent.Id && !h.IsDeleted, cancellationToken);
        if (duplicate)
            throw new ConflictException($"Header component '{trimmedName}' already exists in this version.", "HEADER_COMPONENT_EXISTS");

        // Resolve schema link
        long? schemaId = null;
        string? schemaName = null;
        // When no schema id is given, schemaId stays null and Update receives null for the link.
        // The lookup is scoped to the specification and the version.
        if (request.SchemaPublicId.HasValue)
        {
            // The schema name is read here only so that the response can show it.
            var linked = await _dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == spec.Id && s.SpecVersionId == version.Id && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken);
            if (linked == null)
                throw new NotFoundException("Linked schema not found.", "SCHEMA_NOT_FOUND");
            schemaId = linked.Id;
            schemaName = linked.Name;
        }

        // The reference path uses the trimmed name, so a name of " X-Rate-Limit " yields
        // "#/components/headers/X-Rate-Limit".
        headerComponent.Update(request.Name, schemaType, request.Required, request.Description,
            request.SchemaFormat, schemaId, request.Example, request.DefaultValue,
            request.IsDeprecated, $"#/components/headers/{trimmedName}");
        headerComponent.SetModified(request.ModifierUserId);

        // Saving comes before publishing, so a failed save, such as a row-version mismatch, throws
        // here and no event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId, "headerComponent", headerComponent.PublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);

        // The schema type is lower-cased to match the accepted input form, for example Integer
        // becomes "integer", and the row version is Base64-encoded so it can travel as text.
        return new HeaderComponentDetailDto(
            headerComponent.PublicId,
            headerComponent.Name,
            headerComponent.Required,
            headerComponent.Description,
            headerComponent.SchemaType.ToString().ToLowerInvariant(),
            headerComponent.SchemaFormat,
            request.SchemaPublicId,
            schemaName,
            headerComponent.Example,
            headerComponent.DefaultValue,
            headerComponent.IsDeprecated,
            headerComponent.CreatedAt,
            headerComponent.ModifiedAt,
            Convert.ToBase64String(headerComponent.RowVersion)
        );
    }
}
