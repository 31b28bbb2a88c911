using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Builds the per-host <c>versions.json</c> manifest from a set of
/// successful <see cref="PortalDeployment"/> rows. Pure logic, no IO —
/// kept static so it's trivial to unit-test.
/// </summary>
public static class VersionManifestBuilder
{
    /// <summary>
    /// Filter and shape deployment rows into manifest entries.
    /// </summary>
    /// <param name="deployments">Successful deployments for a single host.</param>
    /// <param name="showSwitcher">Host preference.</param>
    /// <param name="historyLimit">
    /// Soft cap on past versions. <c>null</c> or non-positive means unlimited.
    /// The default flagged version is always retained regardless of the cap.
    /// </param>
    public static List<VersionManifestEntry> Build(
        IEnumerable<PortalDeployment> deployments,
        bool showSwitcher,
        int? historyLimit)
    {
        var ordered = deployments
            .OrderByDescending(d => d.VersionNumber)
            .ToList();
        if (ordered.Count == 0)
        {
            return [];
        }

        // With no flagged row, the newest version serves as default for retention, but its
        // BasePath is still "/vN/" because that uses IsDefault.
        var defaultRow = ordered.FirstOrDefault(d => d.IsDefault) ?? ordered[0];

        IEnumerable<PortalDeployment> kept;
        if (!showSwitcher)
        {
            // With the switcher off, only the default is published.
            kept = [defaultRow];
        }
        else
        {
            // Example: ten versions, limit 3, default v2: kept are the top three plus v2, so four
            // entries.
            var pool = (historyLimit is null or <= 0)
                ? ordered
                : ordered.Take(historyLimit.Value);

            // Force-include the default even when it falls past the limit.
            kept = pool.Append(defaultRow).DistinctBy(d => d.VersionNumber);
        }

        // Re-sorted because Append places a forced default at the end.
        return kept
            .OrderByDescending(d => d.VersionNumber)
            .Select(d => new VersionManifestEntry(
                d.VersionNumber,
                Label: $"v{d.VersionNumber}",
                Path: d.IsDefault ? "/" : $"/v{d.VersionNumber}/",
                IsDefault: d.IsDefault,
                DeployedAt: d.CreatedAt))
            .ToList();
    }
}
