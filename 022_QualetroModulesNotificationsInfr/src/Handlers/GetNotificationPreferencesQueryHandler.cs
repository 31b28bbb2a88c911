/*
 * Builds a user's notification settings for one organization, with one entry per category in
 * NotificationCategory.All, in that order. Each category uses the user's own row if there is one,
 * marked customized. Otherwise it uses the organization's default, and failing that, in-app and
 * email are both enabled.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Queries.GetNotificationPreferences;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class GetNotificationPreferencesQueryHandler
    : IQueryHandler<GetNotificationPreferencesQuery, UserNotificationPreferencesDto>
{
    private readonly NotificationsDbContext _dbContext;

    public GetNotificationPreferencesQueryHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<UserNotificationPreferencesDto> Handle(
        GetNotificationPreferencesQuery request,
        CancellationToken cancellationToken)
    {
        // Both lookups are keyed by category, and ToDictionaryAsync throws if two rows share a
        // category.
        var userPrefs = await _dbContext.NotificationPreferences
            .AsNoTracking()
            .Where(p => p.UserId == request.UserId && p.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(p => p.Category, cancellationToken);

        var orgDefaults = await _dbContext.OrgNotificationDefaults
            .AsNoTracking()
            .Where(d => d.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(d => d.Category, cancellationToken);

        var categories = new List<CategoryPreferenceDto>();
        // Stored rows whose category is not in All are never read, so they do not appear in the
        // result.
        foreach (var category in NotificationCategory.All)
        {
            // Example: with no user row and an org default of in-app on and email off, the entry
            // is (on, off, not customized). With neither row it is (on, on, not customized).
            if (userPrefs.TryGetValue(category, out var userPref))
                categories.Add(new CategoryPreferenceDto(category, userPref.InAppEnabled, userPref.EmailEnabled, IsCustomized: true));
            else if (orgDefaults.TryGetValue(category, out var orgDefault))
                categories.Add(new CategoryPreferenceDto(category, orgDefault.InAppEnabled, orgDefault.EmailEnabled, IsCustomized: false));
            else
                categories.Add(new CategoryPreferenceDto(category, InAppEnabled: true, EmailEnabled: true, IsCustomized: false));
        }

        return new UserNotificationPreferencesDto(categories);
    }
}
