/*
 * Edits an organization-level header component and announces the change. The schema type text is
 * checked before any database work. The component is then loaded with tracking, limited to the
 * organization and to components that are not soft-deleted, and the caller's expected row version
 * is applied before the name check and save. After a successful save, an
 * OrgHeaderComponentChangedEvent is published through MediatR, but only when the current user has
 * an organization public id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgHeaderComponent;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateOrgHeaderComponentCommandHandler(
    ApiDesignDbContext dbContext,
    IPublisher publisher,
    ICurrentUserService currentUser) : ICommandHandler<UpdateOrgHeaderComponentCommand>
{
    public async Task Handle(UpdateOrgHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        // The parse ignores case, so "String" and "string" both give the same value, and text that
        // fails to parse ends the request before any query runs.
        if (!System.Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
        {
            throw new ValidationException(
                $"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.",
                "INVALID_SCHEMA_TYPE");
        }

        var component = await dbContext.HeaderComponents.FirstOrDefaultAsync(
            h => h.PublicId == request.HeaderComponentPublicId &&
                 h.OrganizationId == request.OrganizationId &&
                 h.OwnerLevel == HeaderComponentOwnerLevel.Organization &&
                 !h.IsDeleted, cancellationToken);

        if (component is null)
        {
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");
        }

        // Replaces the loaded original value with the caller's value. If RowVersion is a
        // concurrency token, the save then compares against the version the client saw and fails
        // when the row has changed since.
        dbContext.Entry(component).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        var trimmedName = request.Name.Trim();
        // Excludes the component itself, so keeping its current name is not a conflict, and
        // soft-deleted components do not block a name.
        var nameExists = await dbContext.HeaderComponents.AnyAsync(h =>
            h.OrganizationId == request.OrganizationId &&
            h.OwnerLevel == HeaderComponentOwnerLevel.Organization &&
            h.Name == trimmedName &&
            h.Id != component.Id &&
            !h.IsDeleted, cancellationToken);

        if (nameExists)
        {
            throw new ConflictException($"Header component '{trimmedName}' already exists in this organization.", "HEADER_COMPONENT_EXISTS");
        }

        component.Update(
            name: request.Name,
            schemaType: schemaType,
            required: request.Required,
            description: request.Description,
            schemaFormat: request.SchemaFormat,
            schemaId: null,
            example: request.Example,
            defaultValue: request.DefaultValue,
            isDeprecated: request.IsDeprecated);
        component.SetModified(request.ModifierUserId);

        await dbContext.SaveChangesAsync(cancellationToken);

        // This is reached only after SaveChangesAsync returns, so listeners hear only about saved
        // changes. The caller's SignalR connection id travels with the event.
        var orgPublicId = currentUser.CurrentOrganizationPublicId;
        if (orgPublicId.HasValue)
        {
            await publisher.Publish(
                new OrgHeaderComponentChangedEvent(orgPublicId.Value, component.PublicId, "updated", currentUser.SignalRConnectionId),
                cancellationToken);
        }
    }
}
