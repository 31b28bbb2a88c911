namespace Qualetro.Shared.Authorization;

/// <summary>
/// Checks a user's project access granted through team assignments.
/// </summary>
public interface ITeamProjectAccessChecker
{
    /// <summary>True when the user holds at least <paramref name="minimumRole"/> on the project.</summary>
    Task<bool> HasProjectAccessByIdAsync(
        long userId,
        long organizationId,
        long projectId,
        TeamProjectRole minimumRole,
        CancellationToken ct = default);
}
