/*
 * Updates one response component in a mutable version of an API specification. It resolves the
 * project, then the specification, the version and the component, each scoped by the id found
 * before it. It then rejects a name used by another live component of that version, optionally
 * resolves a schema, and applies the changes. Finally it saves with a row-version check and
 * publishes a change event.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseComponent;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateResponseComponentCommandHandler : ICommandHandler<UpdateResponseComponentCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public UpdateResponseComponentCommandHandler(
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

    public async Task<ConcurrencyResult> Handle(UpdateResponseComponentCommand request, CancellationToken cancellationToken)
    {
        // Every later lookup is scoped by this project id, so a specification public id from
        // another project finds nothing.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Only Id and IsMutable are projected because the version row itself is not changed here.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Soft-deleted components count as absent and get the same not-found error as an unknown
        // id.
        var responseComponent = await _dbContext.ResponseComponents
            .FirstOrDefaultAsync(rc =>
                rc.PublicId == request.ResponseComponentPublicId &&
                rc.ApiSpecificationId == spec.Id &&
                rc.SpecVersionId == version.Id &&
                !rc.IsDeleted, cancellationToken);

        if (responseComponent is null)
            throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");

        // Set original row version for EF concurrency check on update
        _dbContext.Entry(responseComponent).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        var trimmedName = request.Name.Trim();

        // The component's own row is excluded, so keeping its current name is not a conflict; the
        // comparison uses the trimmed name.
        var duplicate = await _dbContext.ResponseComponents
            .AnyAsync(rc =>
                rc.ApiSpecificationId == spec.Id &&
                rc.SpecVersionId == version.Id &&
                rc.Name == trimmedName &&
                rc.Id != responseComponent.Id &&
                !rc.IsDeleted, cancellationToken);

        if (duplicate)
            throw new ConflictException($"Response component '{trimmedName}' already exists in this version.", "RESPONSE_COMPONENT_EXISTS");

        // A null SchemaPublicId leaves schemaId null for Update; a given id must match a live
        // schema of the same specification, not only the version.
        long? schemaId = null;
        if (request.SchemaPublicId != null)
        {
            var schema = await _dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value 
                    && s.ApiSpecificationId == spec.Id 
                    && !s.IsDeleted)
                .Select(s => new { s.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (schema is null)
                throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");

            schemaId = schema.Id;
        }

        // For the name "NotFound" this gives "#/components/responses/NotFound", an OpenAPI-style
        // local reference.
        var referenceUri = $"#/components/responses/{trimmedName}";

        responseComponent.Update(
            request.Name, request.Description, request.ContentType, schemaId,
            request.SchemaJson, request.Headers, request.Example, referenceUri, request.IsDeprecated);

        responseComponent.SetModified(request.ModifierUserId);

        // The save uses the expected row version set above, so if the row changed since the caller
        // read it, the save fails and no event is published.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event carries the version public id, entity kind, component id, action and the
        // caller's SignalR connection id.
        await _publisher.Publish(
            new EntityChangedIntegrationEvent(request.VersionPublicId, "responseComponent", responseComponent.PublicId, "updated",
                _currentUser.SignalRConnectionId),
            cancellationToken);

        // The caller sends this value back as the expected row version on its next update.
        return new ConcurrencyResult(responseComponent.RowVersion);
    }
}
