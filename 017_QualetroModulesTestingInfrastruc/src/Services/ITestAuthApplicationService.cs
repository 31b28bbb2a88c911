using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Single authority for all auth-application operations in the Testing module.
/// All suite / scenario / performance / monitor / single-execution flows
/// delegate to this service instead of inlining resolution, masking / unmasking,
/// and per-scheme header mutation.
///
/// Centralises the historic per-service duplication between
/// <see cref="IAuthResolutionService"/> (resolution side) and
/// <see cref="ITestRequestPreparationService"/> (apply side).
/// </summary>
public interface ITestAuthApplicationService
{
    /// <summary>
    /// End-to-end: resolve the effective AuthConfig for the caller and apply
    /// its scheme to the request's headers / body.
    /// </summary>
    Task<AppliedRequestAuth> ResolveAndApplyAsync(TestAuthApplicationContext context, CancellationToken ct);

    /// <summary>
    /// Pure resolution step. Returns substituted but NOT yet applied AuthConfig.
    /// Use when the apply step differs from the call site (batch suite variant,
    /// CLI-override validation BEFORE preparation, etc.).
    /// </summary>
    Task<AuthConfig> ResolveEffectiveAuthAsync(TestAuthResolutionContext context, CancellationToken ct);

    /// <summary>
    /// Apply a previously-resolved (typically CLI-override) AuthConfig to the
    /// request's headers/body via the prepared request's VariableSubstitution.
    /// </summary>
    Task<AppliedRequestAuth> ApplyResolvedAuthAsync(AuthConfig authConfig, TestAuthApplicationContext context, CancellationToken ct);

    /// <summary>
    /// Batch hoisted pre-resolution (Perf v21.0.0 / v21.0.4). Resolves + names
    /// the auth scheme once per iteration for stateless schemes (BearerToken /
    /// static APIKey / Basic / NTLM). Returns an empty dictionary when no case
    /// in the set qualifies; callers fall back to per-call resolution.
    /// </summary>
    Task<IReadOnlyDictionary<long, PreResolvedAuth>> PreResolveAuthAsync(
        IEnumerable<long> testCaseIds,
        string? cliAuthConfigOverrideJson,
        Guid? environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct);
}
