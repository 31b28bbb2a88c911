namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Resolves the named personas (and optionally the project default) for a
/// project environment.
/// </summary>
public interface IPersonaResolver
{
    /// <summary>
    /// Resolves every name in one call; includeDefault also resolves the project default persona.
    /// </summary>
    Task<PersonaResolutionResult> ResolveAllAsync(
        long projectId, long environmentId,
        IReadOnlyCollection<string> personaNames, bool includeDefault,
        CancellationToken cancellationToken);
}
