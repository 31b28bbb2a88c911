/*
 * Links a shared schema or shared response from a project's component library to an API
 * specification, optionally tied to one spec version, and returns a DTO describing the new link.
 * Handle resolves the project, then the spec, then the optional version, then the component,
 * checks that the component's library belongs to the same project and that the link is not already
 * recorded, and only then writes. Any failed check throws before SaveChangesAsync, so nothing is
 * stored. After saving, an EntityChangedIntegrationEvent is published only when a version was
 * given, and the DTO is built from the new usage and the component.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.LinkSharedComponent;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class LinkSharedComponentCommandHandler : ICommandHandler<LinkSharedComponentCommand, SharedComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public LinkSharedComponentCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher, ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<SharedComponentUsageDto> Handle(LinkSharedComponentCommand request, CancellationToken cancellationToken)
    {
        // Every later spec and library lookup filters on this internal project id, so records
        // belonging to another project are not matched.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the internal Id is projected, because the handler needs nothing else from the spec.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Staying null means the link covers the spec as a whole. The duplicate checks compare
        // SpecVersionId against this value, so a spec-wide link and a link to version 3 of the
        // same component count as different usages.
        long? specVersionId = null;
        if (request.VersionPublicId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id && !v.IsDeleted)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

            specVersionId = version.Id;
        }

        SharedSchema? sharedSchema = null;
        SharedResponse? sharedResponse = null;

        // The comparison is exact and case-sensitive, so "Schema" falls through to the validation
        // error below.
        if (request.ComponentType == "schema")
        {
            sharedSchema = await _dbContext.SharedSchemas
                .Where(s => s.PublicId == request.SharedComponentPublicId && !s.IsDeleted)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

            // The schema is found by public id across all libraries, so this check confines it to
            // a non-deleted library of the current project. A mismatch reuses the not-found code
            // rather than revealing that the component exists elsewhere.
            var libExists = await _dbContext.ComponentLibraries
                .AnyAsync(l => l.Id == sharedSchema.ComponentLibraryId && l.ProjectId == projectId && !l.IsDeleted, cancellationToken);
            if (!libExists)
                throw new NotFoundException("Shared schema not found in this project's library.", "SHARED_SCHEMA_NOT_FOUND");

            // block duplication
            var isAlreadyLinked = await _dbContext.SharedComponentUsages
                .AnyAsync(u => u.SharedSchemaId == sharedSchema.Id 
                               && u.ApiSpecificationId == spec.Id 
                               && u.SpecVersionId == specVersionId, cancellationToken);
            // Duplicates are keyed on the component, the spec and the version id together.
            if (isAlreadyLinked)
                throw new ConflictException("This shared schema is already linked to this specification.", "USAGE_ALREADY_EXISTS");
        }
        else if (request.ComponentType == "response")
        {
            sharedResponse = await _dbContext.SharedResponses
                .Where(r => r.PublicId == request.SharedComponentPublicId && !r.IsDeleted)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");

            // This mirrors the schema branch for responses: project scoping of the library, then
            // the duplicate check on the same three keys.
            var libExists = await _dbContext.ComponentLibraries
                .AnyAsync(l => l.Id == sharedResponse.ComponentLibraryId && l.ProjectId == projectId && !l.IsDeleted, cancellationToken);
            if (!libExists)
                throw new NotFoundException("Shared response not found in this project's library.", "SHARED_RESPONSE_NOT_FOUND");

            // block duplication
            var isAlreadyLinked = await _dbContext.SharedComponentUsages
                .AnyAsync(u => u.SharedResponseId == sharedResponse.Id 
                               && u.ApiSpecificationId == spec.Id 
                               && u.SpecVersionId == specVersionId, cancellationToken);
            if (isAlreadyLinked)
                throw new ConflictException("This shared response is already linked to this specification.", "USAGE_ALREADY_EXISTS");
        }
        else
        {
            throw new ValidationException($"Invalid component type '{request.ComponentType}'. Must be 'schema' or 'response'.", "INVALID_COMPONENT_TYPE");
        }

        // Create usage entity
        SharedComponentUsage usage;
        // Exactly one of the two components is loaded at this point, because every other path has
        // already thrown. The else branch depends on that.
        if (sharedSchema is not null)
        {
            // The component's current Version is passed in, so the usage records the version it
            // was linked against.
            usage = SharedComponentUsage.CreateForSchema(sharedSchema.Id, spec.Id, sharedSchema.Version, specVersionId, request.LocalOverrideName);
        }
        else
        {
            usage = SharedComponentUsage.CreateForResponse(sharedResponse!.Id, spec.Id, sharedResponse.Version, specVersionId, request.LocalOverrideName);
        }

        // The creator is taken from the command, not from the current-user service used for the
        // event.
        usage.SetCreated(request.CreatorUserId);
        _dbContext.SharedComponentUsages.Add(usage);
        // Saving first means the published event and the returned DTO refer to a usage that is
        // already stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // SignalR Real-Time publish integration event
        if (request.VersionPublicId.HasValue)
        {
            // Only "schema" or "response" can reach this point, so any value other than "schema"
            // maps to "responseComponent".
            var entityType = request.ComponentType == "schema" ? "schema" : "responseComponent";
            await _publisher.Publish(new EntityChangedIntegrationEvent(
                request.VersionPublicId.Value,
                entityType,
                usage.PublicId,
                "created", 
                _currentUser.SignalRConnectionId), cancellationToken);
        }

        // At creation the linked version and the component's current version are the same value,
        // and the source is always "project".
        return new SharedComponentUsageDto(
            usage.PublicId,
            sharedSchema?.PublicId ?? sharedResponse!.PublicId,
            sharedSchema?.Name ?? sharedResponse!.Name,
            request.ComponentType,
            "project",
            usage.LinkedVersion,
            sharedSchema?.Version ?? sharedResponse!.Version,
            false,
            usage.LocalOverrideName
        );
    }
}
