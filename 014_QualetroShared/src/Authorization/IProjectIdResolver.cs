namespace Qualetro.Shared.Authorization;

/// <summary>
/// Resolves projects within one organization; a project of another organization resolves to null.
/// </summary>
public interface IProjectIdResolver
{
    Task<long?> ResolveProjectIdAsync(Guid projectPublicId, long organizationId, CancellationToken ct = default);

    Task<ProjectAuthInfo?> GetProjectAuthInfoAsync(Guid projectPublicId, long organizationId, CancellationToken ct = default);

    Task<ProjectAuthInfo?> GetProjectAuthInfoByIdAsync(long projectId, long organizationId, CancellationToken ct = default);

    /// <summary>Public id and name of each of <paramref name="projectIds"/> found in the organization.</summary>
    Task<Dictionary<long, (Guid PublicId, string Name)>> GetProjectInfoByIdsAsync(
        IEnumerable<long> projectIds, long organizationId, CancellationToken ct = default);
}
