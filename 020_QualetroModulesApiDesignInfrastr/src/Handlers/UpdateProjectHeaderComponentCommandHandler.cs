/*
 * Updates one project-level header component. The schema type text is parsed first, and then the
 * project's internal id is looked up through the Projects context. The component is loaded and its
 * new name is checked against the project's other components. The change is saved under an
 * optimistic-concurrency check, and only then is a change notification published through MediatR,
 * so subscribers never hear of an update that failed to persist.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateProjectHeaderComponentCommandHandler : ICommandHandler<UpdateProjectHeaderComponentCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public UpdateProjectHeaderComponentCommandHandler(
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

    public async Task Handle(UpdateProjectHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        // Parse and validate SchemaType BEFORE any DB query
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
        {
            // Parsing ignores case, so "Integer" and "integer" both give the same enum value, and
            // the error lists the accepted names.
            throw new ValidationException(
                $"Invalid schema type '{request.SchemaType}'. Must be one of: string, integer, number, boolean, array, object.",
                "INVALID_SCHEMA_TYPE");
        }

        // The internal project id comes from the public id and organization id together. Every
        // later query filters on it, so a component belonging to another project is treated as not
        // found even when its public id matches.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only project-level components that are not soft-deleted can be updated; anything else
        // falls through to the NotFoundException below.
        var component = await _dbContext.HeaderComponents
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderComponentPublicId
                                      && h.ProjectId == projectId
                                      && h.OwnerLevel == HeaderComponentOwnerLevel.Project
                                      && !h.IsDeleted, cancellationToken);
        if (component is null)
        {
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");
        }

        // OriginalValue, NOT CurrentValue for RowVersion concurrency
        _dbContext.Entry(component).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Duplicate name check
        var trimmedName = request.Name.Trim();
        // Excluding the component's own Id means keeping the current name is not a conflict. The
        // comparison uses the trimmed name, so " Auth " clashes with an existing "Auth".
        var duplicateExists = await _dbContext.HeaderComponents.AnyAsync(
            h => h.ProjectId == projectId
                 && h.OwnerLevel == HeaderComponentOwnerLevel.Project
                 && h.Name == trimmedName
                 && h.Id != component.Id
                 && !h.IsDeleted, cancellationToken);
        if (duplicateExists)
        {
            throw new ConflictException(
                $"Header component '{trimmedName}' already exists in this project.",
                "HEADER_COMPONENT_EXISTS");
        }

        // The sixth and last arguments are fixed to null rather than taken from the command. The
        // schema type is the enum parsed at the top, not the raw string.
        component.Update(
            request.Name,
            schemaType,
            request.Required,
            request.Description,
            request.SchemaFormat,
            null,
            request.Example,
            request.DefaultValue,
            request.IsDeprecated,
            null);
        component.SetModified(request.ModifierUserId);

        // This save runs the RowVersion check prepared above, and the component is only written if
        // the stored version still equals ExpectedRowVersion. If it throws, the publish below
        // never happens.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event carries the project and component public ids, the literal action "updated" and
        // the caller's SignalR connection id.
        await _publisher.Publish(new ProjectHeaderComponentChangedEvent(
            request.ProjectPublicId,
            component.PublicId,
            "updated",
            _currentUser.SignalRConnectionId), cancellationToken);
    }
}
