/*
 * Builds the ReadOnlyTargetGuard that the proxy, digest and performance calls require, from an
 * organization, a project and an optional environment.
 */
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IReadOnlyEnvironmentGuardResolver
{
    Task<ReadOnlyTargetGuard> ResolveAsync(
        long organizationId,
        Guid projectPublicId,
        Guid? environmentPublicId,
        CancellationToken cancellationToken = default);
}
