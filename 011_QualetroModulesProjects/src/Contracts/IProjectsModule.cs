/*
 * Exposes the projects module to other modules: project counts, ids, summaries and names per
 * organization, plus environment lookups and their variables. Public Guid identifiers are
 * translated into internal long ids through these calls.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;

namespace Qualetro.Modules.Projects.Contracts;

public interface IProjectsModule
{
    Task<int> GetProjectCountAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<long>> GetProjectIdsForOrgAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProjectSummaryDto>> GetProjectsForOrgAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks the public id within the given organization; the nullable result covers no matching
    /// project.
    /// </summary>
    Task<long?> GetProjectIdByPublicIdAsync(long organizationId, Guid projectPublicId, CancellationToken cancellationToken = default);
    Task<string?> GetProjectNameAsync(long organizationId, long projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// injectBaseUrl adds the environment's base URL to the returned variables; secrets are
    /// excluded unless includeSecrets is true. Returns null when the project or the environment is
    /// not found.
    /// </summary>
    Task<IReadOnlyList<EnvironmentVariableDto>?> GetEnvironmentVariablesInProjectAsync(
        Guid projectPublicId,
        Guid environmentPublicId,
        bool includeSecrets = false,
        bool injectBaseUrl = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the in-project lookup, takes only the internal environment id and returns a
    /// non-nullable list.
    /// </summary>
    Task<IReadOnlyList<EnvironmentVariableDto>> GetResolvedVariablesForEnvironmentAsync(
        long environmentId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EnvironmentRoleDto>> GetEnvironmentsForProjectAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Matches the environment's public id within an internal project id; the result is nullable.
    /// </summary>
    Task<EnvironmentRoleDto?> GetEnvironmentInProjectAsync(
        long projectId,
        Guid environmentPublicId,
        CancellationToken cancellationToken = default);
}
