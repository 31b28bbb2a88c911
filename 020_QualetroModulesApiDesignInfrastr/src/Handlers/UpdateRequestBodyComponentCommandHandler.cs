/*
 * Updates a request body component inside a mutable version of an API specification and returns
 * the component's row version after saving. The handler resolves the project, then the
 * specification, version and component, each scoped by the parent found before it, so ids from
 * another project or specification yield not-found errors. It then applies the caller's expected
 * row version, checks for a name clash among non-deleted components of the same version, resolves
 * the optional schema, saves, and publishes a change event for the version once the save has
 * completed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateRequestBodyComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateRequestBodyComponentCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser) 
    : ICommandHandler<UpdateRequestBodyComponentCommand, ConcurrencyResult>
{
    public async Task<ConcurrencyResult> Handle(UpdateRequestBodyComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null) throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        // Published or deprecated versions are rejected before the component is loaded or tracked.
        if (!version.IsMutable) throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var requestBodyComponent = await dbContext.RequestBodyComponents.FirstOrDefaultAsync(rbc => rbc.PublicId == request.RequestBodyComponentPublicId && rbc.ApiSpecificationId == spec.Id && rbc.SpecVersionId == version.Id
                                                                                       && !rbc.IsDeleted, cancellationToken);

        if (requestBodyComponent == null) throw new NotFoundException("Request body component not found.", "REQUEST_BODY_COMPONENT_NOT_FOUND");

        // Overwriting the tracked original value means that, where RowVersion acts as a
        // concurrency token, the save compares against the version the caller last read rather
        // than the one just loaded.
        dbContext.Entry(requestBodyComponent).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        var trimmedName = request.Name.Trim();
        // The component itself is excluded, so keeping its current name is not a conflict, and
        // soft-deleted components do not block a name.
        var nameTaken = await dbContext.RequestBodyComponents
            .AnyAsync(rbc => rbc.ApiSpecificationId == spec.Id && rbc.SpecVersionId == version.Id && rbc.Name == trimmedName
                          && rbc.Id != requestBodyComponent.Id && !rbc.IsDeleted, cancellationToken);

        if (nameTaken) throw new ConflictException($"Request body component '{trimmedName}' already exists in this version.", "REQUEST_BODY_COMPONENT_EXISTS");

        // With no schema public id, schemaId stays null and is passed to Update as null.
        long? schemaId = null;
        if (request.SchemaPublicId.HasValue)
        {
            // Schemas are matched within the specification as a whole, not within the version.
            var schemaRow = await dbContext.Schemas
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == spec.Id && !s.IsDeleted)
                .Select(s => new { s.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (schemaRow == null) throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");

            schemaId = schemaRow.Id;
        }

        // The reference path is built from the trimmed name, so a name of " Pet " yields
        // "#/components/requestBodies/Pet".
        requestBodyComponent.Update(
            request.Name,
            request.Required,
            request.Description,
            request.ContentType,
            schemaId,
            request.SchemaJson,
            request.Example,
            $"#/components/requestBodies/{trimmedName}",
            request.IsDeprecated);

        requestBodyComponent.SetModified(request.ModifierUserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        // Because this follows SaveChangesAsync, listeners hear only of an update that was
        // persisted; the connection id comes from the current user service.
        await publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "requestBodyComponent",
            requestBodyComponent.PublicId,
            "updated",
            currentUser.SignalRConnectionId), cancellationToken);

        // The returned RowVersion is the value the entity holds after the save, for the caller to
        // send as its next expected version.
        return new ConcurrencyResult(requestBodyComponent.RowVersion);
    }
}
