using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Contract for a single OWASP scanner module, run against the discovered
/// endpoints of a scan.
/// </summary>
public interface ISecurityScanner
{
    string Id { get; }

    string OwaspCategory { get; }

    string DisplayName { get; }

    Severity DefaultSeverity { get; }

    /// <summary>
    /// How many personas the scanner needs: none, one or several.
    /// </summary>
    PersonaRequirement PersonaRequirement { get; }

    bool RequiresWriteMethods { get; }

    /// <summary>
    /// Produces finding drafts for the scan's discovered endpoints.
    /// </summary>
    Task<IReadOnlyList<SecurityFindingDraft>> ScanAsync(ScanContext context, CancellationToken ct);
}
