namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Outcome of persona resolution before executor invocation.
/// </summary>
/// <param name="Resolved">Persona name mapped to its contract.</param>
/// <param name="Missing">Persona names with no matching contract, in input order.</param>
public sealed record PersonaResolutionResult(
    IReadOnlyDictionary<string, ResolvedPersona> Resolved,
    IReadOnlyList<string> Missing);
