namespace Qualetro.Shared.Authorization;

/// <summary>
/// A permission carried by an API-key caller, optionally narrowed to one project.
/// Shared so the shell-side API-key scope source ships in the gateway
/// image while the lift resolves the same type in every host.
/// </summary>
public record ApiKeyScopeInfo(string Permission, long? ProjectId);
