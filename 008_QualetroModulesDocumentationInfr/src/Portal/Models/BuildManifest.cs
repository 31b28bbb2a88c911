namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// Per-version build manifest stored beside the rendered portal: the hash of each page's output,
/// the hash of the site-wide input it was rendered from, and the entry page of the version.
/// A later render reuses <see cref="PageHashes"/> only while <see cref="GlobalHash"/> is unchanged.
/// </summary>
public record BuildManifest(
    Dictionary<string, string> PageHashes,
    string GlobalHash,
    DateTime BuiltAt,
    string EntrySlug);
