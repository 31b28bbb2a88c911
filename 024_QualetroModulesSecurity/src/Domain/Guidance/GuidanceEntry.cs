using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Domain.Guidance;

/// <summary>
/// One entry in the OWASP-guidance catalog.
/// </summary>
public sealed record GuidanceEntry(
    string Id,
    string OwaspCategory,
    string Title,
    Severity Severity,
    string Description,
    string Remediation,
    IReadOnlyDictionary<string, string> CodeExamples,
    IReadOnlyList<string> References);
