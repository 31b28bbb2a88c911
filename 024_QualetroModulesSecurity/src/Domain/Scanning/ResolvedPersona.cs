namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Effective headers + query parameters for one persona, after the authenticating check
/// (§3.2a) has had its chance to replace the <c>Authorization</c> header in the base map.
///
/// <para>
/// Scanners execute once per resolved persona per endpoint, so a finding is attributed to
/// exactly one persona at some execution stage. For an endpoint whose auth metadata is
/// consistent across all personas, this effectively runs the scanner once; for endpoints
/// that vary by persona (e.g. different scopes per role, or some endpoints omitting
/// <c>Authorization</c> because persona tokens were rejected at resolver time), each
/// persona's effective request is exercised independently. Findings are identical and
/// deduplicate across persona iterations — the persona axis is an execution-resilience
/// mechanism, not a way to multiply reported findings.
/// </para>
/// </summary>
public sealed record ResolvedPersona(
    string Name,
    bool IsDefault,
    IReadOnlyDictionary<string, string> Headers,
    IReadOnlyDictionary<string, string> QueryParams);
