using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IAuthResolutionService
{
    /// <summary>
    /// Resolves the effective auth for a single test case run within a project, for the given user
    /// and optional environment.
    /// </summary>
    Task<ResolvedAuth> ResolveAuthAsync(
        long testCaseId,
        Guid? environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct);

    /// <summary>
    /// Resolves and substitutes auth for an environment (without a test case).
    /// Used by dynamic fixture resolver which needs auth for dependency endpoints.
    /// </summary>
    Task<ResolvedAuth> ResolveEnvironmentAuthAsync(
        Guid environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct);

    /// <summary>
    /// Substitutes {{var}} and ${var} patterns in auth config fields using
    /// environment variables. System, user, and env DB variables are resolved.
    /// Data set columns are blocked from auth substitution (security-sensitive).
    /// </summary>
    Task<AuthConfig> SubstituteVariablesAsync(
        AuthConfig config,
        Guid? environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct);
}
