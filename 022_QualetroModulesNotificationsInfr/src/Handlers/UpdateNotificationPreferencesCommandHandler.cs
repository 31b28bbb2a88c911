/*
 * Saves a user's per-category notification choices within one organization and returns the
 * effective settings for every category. It validates both input lists, loads the user's existing
 * rows keyed by category, updates or adds a row for each requested category, deletes the rows
 * named for reset, and saves once. It then re-reads the user's rows and the organization's
 * defaults without tracking and merges them category by category: the user's row first, then the
 * organization default, then both channels enabled.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Commands.UpdateNotificationPreferences;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class UpdateNotificationPreferencesCommandHandler
    : ICommandHandler<UpdateNotificationPreferencesCommand, UserNotificationPreferencesDto>
{
    private readonly NotificationsDbContext _dbContext;

    public UpdateNotificationPreferencesCommandHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<UserNotificationPreferencesDto> Handle(
        UpdateNotificationPreferencesCommand request,
        CancellationToken cancellationToken)
    {
        // Validate categories
        foreach (var cat in request.Categories)
        {
            // Both lists are checked before anything is loaded or changed, so one bad name rejects
            // the whole request with nothing written.
            if (!NotificationCategory.IsValid(cat.Category))
            {
                throw new ValidationException($"Invalid notification category: {cat.Category}");
            }
        }

        // A null reset list is treated as empty.
        foreach (var cat in request.ResetCategories ?? new List<string>())
        {
            if (!NotificationCategory.IsValid(cat))
            {
                throw new ValidationException($"Invalid notification category: {cat}");
            }
        }

        // Load existing preferences
        var existingPrefs = await _dbContext.NotificationPreferences
            .Where(p => p.UserId == request.UserId && p.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(p => p.Category, cancellationToken);

        // Upsert category preferences
        foreach (var catUpdate in request.Categories)
        {
            // The dictionary holds tracked entities, so an Update here is persisted by the single
            // save below. ToDictionaryAsync would throw if two stored rows shared a category.
            if (existingPrefs.TryGetValue(catUpdate.Category, out var existing))
            {
                existing.Update(catUpdate.InAppEnabled, catUpdate.EmailEnabled);
            }
            else
            {
                var newPref = NotificationPreference.Create(
                    request.UserId,
                    request.OrganizationId,
                    catUpdate.Category,
                    catUpdate.InAppEnabled,
                    catUpdate.EmailEnabled);
                _dbContext.NotificationPreferences.Add(newPref);
            }
        }

        // Reset specific categories to defaults (remove user-level preference rows)
        foreach (var cat in request.ResetCategories ?? new List<string>())
        {
            // Removal only sees rows that existed before this request. A category that is both
            // updated and reset and already had a row therefore ends up deleted, and a reset
            // category with no row is ignored.
            if (existingPrefs.TryGetValue(cat, out var toRemove))
            {
                _dbContext.NotificationPreferences.Remove(toRemove);
            }
        }

        // One save covers every add, update and removal made above.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Reload preferences and return
        var allUserPrefs = await _dbContext.NotificationPreferences
            .AsNoTracking()
            .Where(p => p.UserId == request.UserId && p.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(p => p.Category, cancellationToken);

        // Get org defaults for categories the user doesn't have explicit preferences for
        var orgDefaults = await _dbContext.OrgNotificationDefaults
            .AsNoTracking()
            .Where(d => d.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(d => d.Category, cancellationToken);

        // Example: suppose the user has a row for category A, the organization has a default for
        // B, and nothing exists for C. The result gives A the user's values with the final flag
        // true, B the default's values with false, and C true/true with false.
        var categoryPrefs = NotificationCategory.All.Select(category =>
        {
            if (allUserPrefs.TryGetValue(category, out var userPref))
            {
                return new CategoryPreferenceDto(category, userPref.InAppEnabled, userPref.EmailEnabled, true);
            }
            if (orgDefaults.TryGetValue(category, out var orgDefault))
            {
                return new CategoryPreferenceDto(category, orgDefault.InAppEnabled, orgDefault.EmailEnabled, false);
            }
            return new CategoryPreferenceDto(category, true, true, false);
        }).ToList();

        return new UserNotificationPreferencesDto(categoryPrefs);
    }
}
