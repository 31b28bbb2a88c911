/*
 * Sets an organization's per-category notification defaults and returns the defaults for every
 * category. It validates the requested categories, loads the organization's existing rows keyed by
 * category, updates matching rows or adds new ones, and saves once. It then re-reads the
 * organization's rows without tracking. Each known category is reported with its stored values
 * where a row exists, and with both channels enabled otherwise.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Commands.UpdateOrgNotificationDefaults;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class UpdateOrgNotificationDefaultsCommandHandler
    : ICommandHandler<UpdateOrgNotificationDefaultsCommand, OrgNotificationDefaultsDto>
{
    private readonly NotificationsDbContext _dbContext;

    public UpdateOrgNotificationDefaultsCommandHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrgNotificationDefaultsDto> Handle(
        UpdateOrgNotificationDefaultsCommand request,
        CancellationToken cancellationToken)
    {
        // Validate categories
        foreach (var cat in request.Categories)
        {
            // All names are checked before any query or change, so an invalid category fails the
            // request with nothing written.
            if (!NotificationCategory.IsValid(cat.Category))
            {
                throw new ValidationException($"Invalid notification category: {cat.Category}");
            }
        }

        // Load existing org defaults
        var existingDefaults = await _dbContext.OrgNotificationDefaults
            .Where(d => d.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(d => d.Category, cancellationToken);

        // Upsert category defaults
        foreach (var catUpdate in request.Categories)
        {
            // Rows are tracked, so an Update on an existing row is persisted by the save below.
            // Categories left out of the request keep their stored values.
            if (existingDefaults.TryGetValue(catUpdate.Category, out var existing))
            {
                existing.Update(catUpdate.InAppEnabled, catUpdate.EmailEnabled);
            }
            else
            {
                var newDefault = OrgNotificationDefault.Create(
                    request.OrganizationId,
                    catUpdate.Category,
                    catUpdate.InAppEnabled,
                    catUpdate.EmailEnabled);
                _dbContext.OrgNotificationDefaults.Add(newDefault);
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Reload and return
        var allDefaults = await _dbContext.OrgNotificationDefaults
            .AsNoTracking()
            .Where(d => d.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(d => d.Category, cancellationToken);

        // The final flag is false for every category here, unlike the user preferences result,
        // where it marks the user's own row.
        var categoryDefaults = NotificationCategory.All.Select(category =>
        {
            if (allDefaults.TryGetValue(category, out var orgDefault))
            {
                return new CategoryPreferenceDto(category, orgDefault.InAppEnabled, orgDefault.EmailEnabled, false);
            }
            return new CategoryPreferenceDto(category, true, true, false);
        }).ToList();

        return new OrgNotificationDefaultsDto(categoryDefaults);
    }
}
