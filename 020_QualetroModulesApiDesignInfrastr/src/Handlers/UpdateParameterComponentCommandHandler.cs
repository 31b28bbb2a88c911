/*
 * Updates one parameter component inside a mutable version of an API specification and returns its
 * new state. The project is resolved first; the spec is looked up within that project, the version
 * within that spec, and the component within that version. Each lookup that finds nothing raises
 * NotFound. The client's expected RowVersion is applied before the duplicate and schema checks
 * run, and only then is the entity changed and saved. A change event is published after the save,
 * and a detail DTO is built from the updated entity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameterComponent;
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

/// <summary>
/// Handler for UpdateParameterComponentCommand.
/// </summary>
public class UpdateParameterComponentCommandHandler : ICommandHandler<UpdateParameterComponentCommand, ParameterComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to turn the project's public id and organization into the internal project id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public UpdateParameterComponentCommandHandler(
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

    /// <summary>
    /// Every check runs before any change, so a failed check leaves the component untouched and
    /// publishes no event.
    /// </summary>
    public async Task<ParameterComponentDetailDto> Handle(UpdateParameterComponentCommand request, CancellationToken cancellationToken)
    {
        // The parse ignores case, so "Query" and "query" both give the same location.
        if (!Enum.TryParse<ParameterLocation>(request.Location, true, out var location))
        {
            throw new ValidationException($"Invalid parameter location '{request.Location}'. Must be one of: path, query, header, cookie.", "INVALID_PARAMETER_LOCATION");
        }

        if (!Enum.TryParse<SchemaType>(request.SchemaType, true, out var schemaType))
        {
            throw new ValidationException($"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.", "INVALID_SCHEMA_TYPE");
        }

        // The spec query below is filtered by this project id, so a spec that belongs to another
        // project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the Id is projected, because later queries need just the key and no entity is
        // tracked here.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // Immutable versions are rejected with a conflict rather than a not-found, since the
        // version exists.
        if (!version.IsMutable)
        {
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The whole entity is loaded and tracked, not projected, because it is modified and saved
        // below; soft-deleted rows are treated as absent.
        var parameterComponent = await _dbContext.ParameterComponents
            .FirstOrDefaultAsync(p => p.PublicId == request.ParameterComponentPublicId &&
                                      p.ApiSpecificationId == spec.Id &&
                                      p.SpecVersionId == version.Id &&
                                      !p.IsDeleted, cancellationToken);

        if (parameterComponent == null)
        {
            throw new NotFoundException("Parameter component not found.", "PARAMETER_COMPONENT_NOT_FOUND");
        }

        // If RowVersion is configured as a concurrency token, SaveChanges checks the row against
        // this client-supplied value, so a stale value makes the save fail instead of overwriting
        // another writer's change.
        _dbContext.Entry(parameterComponent).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Uniqueness is keyed on trimmed name plus location, and the component itself is excluded.
        // For example, renaming to "limit" in query conflicts with another query "limit", but not
        // with a header "limit".
        var trimmedName = request.Name.Trim();
        var duplicateExists = await _dbContext.ParameterComponents
            .AnyAsync(p => p.ApiSpecificationId == spec.Id &&
                          p.SpecVersionId == version.Id &&
                          p.Name == trimmedName &&
                          p.In == location &&
                          p.Id != parameterComponent.Id &&
                          !p.IsDeleted, cancellationToken);

        if (duplicateExists)
        {
            throw new ConflictException($"Parameter component '{trimmedName}' with location '{request.Location}' already exists in this version.", "PARAMETER_COMPONENT_EXISTS");
        }

        // When no schema id is sent, both values stay null, and null is what gets passed to Update
        // and returned in the DTO.
        long? schemaId = null;
        string? schemaName = null;
        if (request.SchemaPublicId.HasValue)
        {
            // The schema only has to belong to the same spec and not be deleted; its version is
            // not checked.
            var schema = await _dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == spec.Id && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(cancellationToken);

            if (schema == null)
            {
                throw new NotFoundException("Linked schema not found.", "SCHEMA_NOT_FOUND");
            }

            schemaId = schema.Id;
            schemaName = schema.Name;
        }

        // The refPath is built from the trimmed name, so "limit" gives
        // "#/components/parameters/limit".
        parameterComponent.Update(
            name: request.Name,
            location: location,
            schemaType: schemaType,
            required: request.Required,
            description: request.Description,
            schemaFormat: request.SchemaFormat,
            schemaId: schemaId,
            example: request.Example,
            defaultValue: request.DefaultValue,
            isDeprecated: request.IsDeprecated,
            refPath: $"#/components/parameters/{trimmedName}");

        parameterComponent.SetModified(request.ModifierUserId);
        // Saving comes before publishing, so if the save throws, for example on a row-version
        // mismatch, no event goes out.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event passes on the caller's SignalR connection id along with the version, entity
        // kind and id.
        await _publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "parameterComponent", parameterComponent.PublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);

        // The values come from the entity after Update and the save. RowVersion is Base64-encoded
        // so the client can send it back as its next expected value.
        return new ParameterComponentDetailDto(
            Id: parameterComponent.PublicId,
            Name: parameterComponent.Name,
            Location: parameterComponent.In.ToString().ToLowerInvariant(),
            Required: parameterComponent.Required,
            Description: parameterComponent.Description,
            SchemaType: parameterComponent.SchemaType.ToString().ToLowerInvariant(),
            SchemaFormat: parameterComponent.SchemaFormat,
            SchemaId: request.SchemaPublicId,
            SchemaName: schemaName,
            Example: parameterComponent.Example,
            DefaultValue: parameterComponent.DefaultValue,
            IsDeprecated: parameterComponent.IsDeprecated,
            CreatedAt: parameterComponent.CreatedAt,
            ModifiedAt: parameterComponent.ModifiedAt,
            RowVersion: Convert.ToBase64String(parameterComponent.RowVersion)
        );
    }
}
