/*
 * Turns an organization's style guide and its enforcement on publish on or off, creating the
 * configuration with defaults on first use. The handler saves the change first, then publishes a
 * lifecycle event naming the actor and the new flags. It returns the stored values as a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgStyleGuideConfig;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles UpdateOrgStyleGuideConfigCommand.
/// Creates the default OrgStyleGuideConfig if it doesn't exist yet.
/// </summary>
public class UpdateOrgStyleGuideConfigCommandHandler : ICommandHandler<UpdateOrgStyleGuideConfigCommand, OrgStyleGuideConfigDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<UpdateOrgStyleGuideConfigCommandHandler> _logger;

    public UpdateOrgStyleGuideConfigCommandHandler(
        ApiDesignDbContext dbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<UpdateOrgStyleGuideConfigCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<OrgStyleGuideConfigDto> Handle(UpdateOrgStyleGuideConfigCommand request, CancellationToken cancellationToken)
    {
        // Upsert: create if missing, then update
        var config = await _dbContext.OrgStyleGuideConfigs
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        // With no row yet, a default config is created and stamped with the modifier, so the first
        // call inserts and applies the requested flags in one SaveChangesAsync.
        if (config == null)
        {
            config = OrgStyleGuideConfig.CreateDefault(request.OrganizationId);
            config.SetCreated(request.ModifierUserId);
            _dbContext.OrgStyleGuideConfigs.Add(config);
        }

        // Update runs on both paths, so the request's flags always replace whatever CreateDefault
        // set.
        config.Update(request.IsEnabled, request.EnforceOnPublish);
        config.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        try
        {
            // The actor falls back from name to email to the literal "Unknown", so the event
            // always carries a label.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // Publishing comes after the save, and any exception is logged and swallowed, so a
            // failed event never fails the request or undoes the committed change.
            await _publisher.Publish(
                ApiDesignLifecycleEvent.StyleGuideConfigChanged(
                    request.OrganizationId,
                    request.ModifierUserId,
                    actorName,
                    config.IsEnabled,
                    config.EnforceOnPublish),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for style guide config change");
        }

        // The DTO exposes the public id rather than the internal key, alongside the saved flags
        // and audit timestamps.
        return new OrgStyleGuideConfigDto(config.PublicId, config.IsEnabled, config.EnforceOnPublish,
            config.CreatedAt, config.ModifiedAt);
    }
}
