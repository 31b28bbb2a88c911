namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>One entry in the actual portal's per-version documentation manifest.</summary>
public record VersionManifestEntry(
    int VersionNumber,
    string Label,
    string Path,
    bool IsDefault,
    DateTime DeployedAt);
