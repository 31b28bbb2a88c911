using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Execution-time possession of the scan. <b>Held in memory only during a single scan run</b> —
/// never persisted, never serialized.
/// <para>
/// Invariant [SEC-3] is enforced by construction, not by discipline: there is no
/// <c>ToJson()</c>, no persistence conversion, and no serializer registration for this type.
/// The only thing the database ever learns from the execution of reveal-grade checks is a
/// <see cref="SecurityFinding"/> — a sanitized EFFECT — never the body/token/identifier
/// that caused it.
/// </para>
/// </summary>
public sealed class ScanContext
{
    /// <summary>The parameters the scan runs with (§7.1 immutable snapshot).</summary>
    public required ScanProfileSnapshot Profile { get; init; }

    /// <summary>
    /// The parsed, immutable endpoint model the scanners read (the §4.0a dual-granularity
    /// contract). This module never re-parses an OpenAPI document.
    /// </summary>
    public required IReadOnlyList<EndpointDescriptor> Endpoints { get; init; }

    /// <summary>
    /// Base URI derived from the selected <c>Environment</c>. The scan runs against that
    /// environment's base URL — NOT the API spec's <c>provider_url</c> (§3.1) — using the
    /// Environment Variables already captured for it.
    /// </summary>
    public required Uri BaseUri { get; init; }

    /// <summary>The abstraction scanners use for every request (§2.1, §3.4).</summary>
    public required IHttpScanClient HttpClient { get; init; }

    /// <summary>Per-scanner progress callback.</summary>
    public required IProgress<ScanProgress> Progress { get; init; }

    /// <summary>
    /// Persona name → effective headers and query params. Inline credentials merged; persona
    /// headers never override inline ones (§2.5, §7.3). The persona <c>Name</c> is recorded
    /// on each finding as its accountability tag only — never the credential material.
    /// </summary>
    public required IReadOnlyDictionary<string, ResolvedPersona> Personas { get; init; }

    /// <summary>
    /// Endpoint key → the persona names assigned to it. Fallback: when an endpoint has
    /// no assignments here, scanners use <see cref="Personas"/>'s default persona (§7.3).
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> PersonaAssignments { get; init; }
}
