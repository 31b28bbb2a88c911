/*
 * Deletes an organization-level header component and then publishes an event about the change. The
 * lookup matches the public id, organization id and owner level together, so project-level
 * components and components in other organizations are never matched.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgHeaderComponent;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.CQRS;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteOrgHeaderComponentCommandHandler : ICommandHandler<DeleteOrgHeaderComponentCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public DeleteOrgHeaderComponentCommandHandler(ApiDesignDbContext dbContext, IPublisher publisher, ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task Handle(DeleteOrgHeaderComponentCommand request, CancellationToken cancellationToken)
    {
        // A component already flagged IsDeleted is excluded, so a repeated delete throws
        // HEADER_COMPONENT_NOT_FOUND.
        var component = await _dbContext.HeaderComponents
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderComponentPublicId && h.OrganizationId == request.OrganizationId && h.OwnerLevel == HeaderComponentOwnerLevel.Organization && !h.IsDeleted, cancellationToken);
        if (component == null)
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        component.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event takes the organization public id from the current user, not from the request.
        // When that id has no value, the deletion is still saved but no event is published.
        var organizationPublicId = _currentUser.CurrentOrganizationPublicId;
        if (organizationPublicId.HasValue)
        {
            // Publishing happens after the save, so a failed save sends nothing. The event carries
            // the action name "deleted" and the caller's SignalR connection id.
            await _publisher.Publish(
                new OrgHeaderComponentChangedEvent(
                    organizationPublicId.Value,
                    component.PublicId,
                    "deleted",
                    _currentUser.SignalRConnectionId),
                cancellationToken);
        }
    }
}
