/*
 * Decides whether a user gets in-app and email notifications for one category in one organization,
 * checking three tiers in order: the user's own preference row, then the organization's default
 * for that category, then both channels on. ResolveAsync does this for a single user with at most
 * two queries. ResolveForUsersAsync batches it, loading all matching user rows in one query and
 * the organization default once, then giving every requested id an answer. All reads use
 * AsNoTracking, so the context tracks nothing it loads.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public record ResolvedPreference(bool InAppEnabled, bool EmailEnabled);

public class NotificationPreferenceResolver : INotificationPreferenceResolver
{
    private readonly NotificationsDbContext _dbContext;

    public NotificationPreferenceResolver(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResolvedPreference> ResolveAsync(long userId, long organizationId, string category, CancellationToken ct = default)
    {
        var userPref = await _dbContext.NotificationPreferences
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == userId && p.OrganizationId == organizationId && p.Category == category, ct);
        // A user row wins even when both flags are false, so an explicit opt-out is never replaced
        // by the organization default.
        if (userPref is not null)
            return new ResolvedPreference(userPref.InAppEnabled, userPref.EmailEnabled);

        var orgDefault = await _dbContext.OrgNotificationDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId && d.Category == category, ct);
        if (orgDefault is not null)
            return new ResolvedPreference(orgDefault.InAppEnabled, orgDefault.EmailEnabled);

        // Code default true/true
        return new ResolvedPreference(true, true);
    }

    public async Task<IReadOnlyDictionary<long, ResolvedPreference>> ResolveForUsersAsync(
        IReadOnlyCollection<long> userIds,
        long organizationId,
        string category,
        CancellationToken ct = default)
    {
        // Returns before either query runs when no users are requested.
        if (userIds.Count == 0)
            return new Dictionary<long, ResolvedPreference>();

        var userPrefs = await _dbContext.NotificationPreferences
            .AsNoTracking()
            .Where(p => userIds.Contains(p.UserId) && p.OrganizationId == organizationId && p.Category == category)
            .Select(p => new { p.UserId, p.InAppEnabled, p.EmailEnabled })
            .ToDictionaryAsync(p => p.UserId, ct);

        var orgDefault = await _dbContext.OrgNotificationDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId && d.Category == category, ct);

        var fallback = orgDefault is not null
            ? new ResolvedPreference(orgDefault.InAppEnabled, orgDefault.EmailEnabled)
            : new ResolvedPreference(true, true);

        var result = new Dictionary<long, ResolvedPreference>(userIds.Count);
        foreach (var userId in userIds)
        {
            // For ids {1, 2} where only user 1 has a row, user 1 gets its own flags and user 2
            // gets the shared fallback.
            result[userId] = userPrefs.TryGetValue(userId, out var pref)
                ? new ResolvedPreference(pref.InAppEnabled, pref.EmailEnabled)
                : fallback;
        }

        return result;
    }
}
