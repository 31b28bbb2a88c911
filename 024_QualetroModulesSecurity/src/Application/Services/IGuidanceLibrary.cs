using Qualetro.Modules.Security.Domain.Guidance;

namespace Qualetro.Modules.Security.Application.Services;

/// <summary>
/// Read-only catalog of remediation guidance entries.
/// </summary>
public interface IGuidanceLibrary
{
    IReadOnlyList<GuidanceEntry> All { get; }
    /// <summary>
    /// The nullable return allows null when no entry matches the id.
    /// </summary>
    GuidanceEntry? GetById(string id);
}
