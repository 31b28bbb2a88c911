/*
 * Creates a project-level header component. The schema type text is validated first, then the
 * project's internal id is looked up from its public id within the organization, and a
 * trimmed-name duplicate check runs against the project's live components. The new entity is then
 * stamped with its creator, saved, and announced through a change event. Finally its saved state
 * is mapped into the returned detail DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderComponent;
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

public class CreateProjectHeaderComponentCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser)
    : ICommandHandler<CreateProjectHeaderComponentCommand, HeaderComponentDetailDto>
{
    public async Task<HeaderComponentDetailDto> Handle(
        CreateProjectHeaderComponentCommand request,
        CancellationToken cancellationToken)
    {
        // Parsing ignores case, so "Integer" and "integer" map to the same SchemaType. Unparseable
        // text stops the request before any database work.
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
        {
            throw new ValidationException(
                $"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.",
                "INVALID_SCHEMA_TYPE");
        }

        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var trimmedName = request.Name.Trim();

        // Only live (not soft-deleted) project-level components of this project count, so a name
        // held by a deleted component can be reused. With an existing "X-Trace", a request named "
        // X-Trace " conflicts after trimming.
        var nameExists = await dbContext.HeaderComponents
            .AnyAsync(h =>
                h.ProjectId == projectId &&
                h.OwnerLevel == HeaderComponentOwnerLevel.Project &&
                h.Name == trimmedName &&
                !h.IsDeleted,
                cancellationToken);

        if (nameExists)
        {
            throw new ConflictException(
                $"Header component '{trimmedName}' already exists in this project.",
                "HEADER_COMPONENT_EXISTS");
        }

        var headerComponent = HeaderComponent.CreateForProject(
            projectId,
            request.Name,
            schemaType,
            request.Required,
            request.Description,
            request.SchemaFormat,
            request.Example,
            request.DefaultValue,
            request.IsDeprecated);

        headerComponent.SetCreated(request.CreatorUserId);

        dbContext.HeaderComponents.Add(headerComponent);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The event is published only after SaveChangesAsync returns, so a failed save raises no
        // notification. The current user's SignalR connection id travels with it, alongside the
        // "created" action.
        await publisher.Publish(new ProjectHeaderComponentChangedEvent(
            request.ProjectPublicId, headerComponent.PublicId, "created", currentUser.SignalRConnectionId), cancellationToken);

        // SchemaType is sent as lower-case text (Integer becomes "integer"), both schema reference
        // fields are null, and the RowVersion bytes are Base64-encoded into a string.
        return new HeaderComponentDetailDto(
            headerComponent.PublicId,
            headerComponent.Name,
            headerComponent.Required,
            headerComponent.Description,
            headerComponent.SchemaType.ToString().ToLowerInvariant(),
            headerComponent.SchemaFormat,
            SchemaId: null,
            SchemaName: null,
            headerComponent.Example,
            headerComponent.DefaultValue,
            headerComponent.IsDeprecated,
            headerComponent.CreatedAt,
            headerComponent.ModifiedAt,
            Convert.ToBase64String(headerComponent.RowVersion));
    }
}
