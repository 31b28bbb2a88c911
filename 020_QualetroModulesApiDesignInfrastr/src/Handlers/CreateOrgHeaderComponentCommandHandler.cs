/*
 * Creates an organization-level header component. It parses the requested schema type, rejects a
 * name already used by a live component of the same organization, stores the new entity, then
 * announces the change and returns a detail DTO. The steps run in that order, and each validation
 * throws before anything is added to the context. The stored row is keyed by the command's
 * OrganizationId, but the change event uses the current user's organization public id.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgHeaderComponent;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateOrgHeaderComponentCommandHandler : ICommandHandler<CreateOrgHeaderComponentCommand, HeaderComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public CreateOrgHeaderComponentCommandHandler(ApiDesignDbContext dbContext, IPublisher publisher, ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<HeaderComponentDetailDto> Handle(CreateOrgHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        // Validate schema type
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
        {
            // The parse ignores case, so "Integer" and "INTEGER" both map to the same SchemaType
            // value. Any other text fails here, before the database is queried.
            throw new ValidationException(
                $"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.",
                "INVALID_SCHEMA_TYPE");
        }

        // Validate uniqueness by name BEFORE any writes
        var trimmedName = request.Name.Trim();
        // Only rows that are not soft-deleted count, so a deleted component's name can be reused.
        // The check uses the trimmed name, so a request for "  X-Trace " is compared as "X-Trace".
        var existingComponent = await _dbContext.HeaderComponents
            .AnyAsync(h => h.OrganizationId == request.OrganizationId
                        && h.OwnerLevel == HeaderComponentOwnerLevel.Organization
                        && h.Name == trimmedName
                        && !h.IsDeleted,
                      cancellationToken);

        if (existingComponent)
        {
            throw new ConflictException($"Header component '{trimmedName}' already exists in this organization.", "HEADER_COMPONENT_EXISTS");
        }

        // Create domain entity
        var headerComponent = HeaderComponent.CreateForOrganization(
            request.OrganizationId,
            request.Name,
            schemaType,
            request.Required,
            request.Description,
            request.SchemaFormat,
            request.Example,
            request.DefaultValue,
            request.IsDeprecated);

        // Set audit
        headerComponent.SetCreated(request.CreatorUserId);

        _dbContext.HeaderComponents.Add(headerComponent);
        // Saving happens before publishing, so the event and the returned PublicId refer to a row
        // that is already persisted. If publishing fails after this point, the insert is not
        // undone.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish notification for org designer sync
        var orgPublicId = _currentUser.CurrentOrganizationPublicId;
        // When the current user carries no organization public id, no event is sent, but the
        // component is still created.
        if (orgPublicId.HasValue)
        {
            await _publisher.Publish(
                new OrgHeaderComponentChangedEvent(
                    orgPublicId.Value,
                    headerComponent.PublicId,
                    "created",
                    _currentUser.SignalRConnectionId),
                cancellationToken);
        }

        // SchemaType is lower-cased so it matches the spelling accepted on input. The parent
        // schema fields are left empty, and RowVersion is returned as base64.
        return new HeaderComponentDetailDto(
            headerComponent.PublicId,
            headerComponent.Name,
            headerComponent.Required,
            headerComponent.Description,
            headerComponent.SchemaType.ToString().ToLowerInvariant(),
            headerComponent.SchemaFormat,
            default, // ParentSchemaComponentId
            null,    // ParentSchemaComponentName
            headerComponent.Example,
            headerComponent.DefaultValue,
            headerComponent.IsDeprecated,
            headerComponent.CreatedAt,
            headerComponent.ModifiedAt,
            Convert.ToBase64String(headerComponent.RowVersion!));
    }
}
