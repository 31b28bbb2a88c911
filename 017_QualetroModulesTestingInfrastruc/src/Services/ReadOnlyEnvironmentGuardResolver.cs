using Qualetro.Modules.Projects.Contracts;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Resolves the read-only guard for a (project, environment) target by looking the environment up
/// through the Projects module. Kept in Infrastructure, where cross-module dependencies are allowed
/// (the Testing Domain and Application layer must stay free of them — see Testing/CLAUDE.md).
///
/// When no environment is involved — a v1 project without a single explicit environment, or a cast
/// run without a specific environment — nothing environment-scoped exists to be read-only
/// (spec-72), so an unresolved/absent lookup yields <see cref="ReadOnlyTargetGuard.None"/> and the
/// tier-3 gate lets the run through, exactly as before.
/// </summary>
public class ReadOnlyEnvironmentGuardResolver(IProjectsModule projectsModule) : IReadOnlyEnvironmentGuardResolver
{
    public async Task<ReadOnlyTargetGuard> ResolveAsync(long organizationId, Guid projectPublicId, Guid? environmentPublicId, CancellationToken cancellationToken = default)
    {
        // Without an explicit environment there is nothing environment-scoped to guard, so no
        // lookup is made.
        if (!environmentPublicId.HasValue)
            return ReadOnlyTargetGuard.None;

        var projectId = await projectsModule.GetProjectIdByPublicIdAsync(organizationId, projectPublicId, cancellationToken);
        // A public id that names no project in this organization is treated like an absent
        // environment, so the run is not blocked.
        if (projectId == null)
            return ReadOnlyTargetGuard.None;

        // GetEnvironmentInProjectAsync is scoped through CollectionEnvironment.ProjectId, so it can
        // only return an environment of THIS project — a cross-project public id resolves to null,
        // same as a nonexistent one.
        var environment = await projectsModule.GetEnvironmentInProjectAsync(projectId.Value, environmentPublicId.Value, cancellationToken);
        // A missing environment, including one belonging to another project, yields no guard
        // rather than an error.
        return environment == null ? ReadOnlyTargetGuard.None : ReadOnlyTargetGuard.ForEnvironment(environment.IsReadOnly, environment.Name);
    }
}
