/*
 * Declares how a notification preference is resolved for a user, organization and category.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface INotificationPreferenceResolver
{
    Task<ResolvedPreference> ResolveAsync(long userId, long organizationId, string category, CancellationToken ct = default);
    /// <summary>
    /// Handles many users at once for a single organization and category, and returns the results
    /// keyed by user id.
    /// </summary>
    Task<IReadOnlyDictionary<long, ResolvedPreference>> ResolveForUsersAsync(IReadOnlyCollection<long> userIds, long organizationId, string category, CancellationToken ct = default);
}
