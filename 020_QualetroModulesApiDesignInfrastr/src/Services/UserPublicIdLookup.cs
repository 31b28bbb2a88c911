using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Resolves user Long ids to UserBasicDto so we can embed both the public Guid and display
/// name into submitter.Id / submitter.Name. Falls back to null when the user no longer exists.
/// </summary>
internal static class UserPublicIdLookup
{
    internal static async Task<Dictionary<long, UserBasicDto>> ResolveUsersAsync(
        this IIdentityModule identityModule,
        IEnumerable<long?> userIds,
        CancellationToken cancellationToken)
    {
        // Null ids and duplicates are dropped before the lookup, so { 5, null, 5 } becomes a
        // single request for [5].
        var ids = userIds.Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        // An empty or all-null input returns an empty map without calling the identity module.
        if (ids.Count == 0)
        {
            return new Dictionary<long, UserBasicDto>();
        }

        var users = await identityModule.GetUsersByIdsAsync(ids, cancellationToken);
        // ToDictionary throws if the module returns two users with the same Id.
        return users.ToDictionary(u => u.Id);
    }

    /// <summary>
    /// A null id, or an id with no returned user, yields null instead of throwing.
    /// </summary>
    internal static Guid? PublicIdOrNull(this Dictionary<long, UserBasicDto> resolved, long? userId) =>
        userId.HasValue && resolved.TryGetValue(userId.Value, out var user) ? user.PublicId : null;

    internal static string? NameOrNull(this Dictionary<long, UserBasicDto> resolved, long? userId) =>
        userId.HasValue && resolved.TryGetValue(userId.Value, out var user) ? user.Name : null;
}
