/*
 * Renders API version changes as markdown text. GenerateMarkdown starts with a version heading. It
 * then either writes a single no-changes line or a summary of counts followed by Endpoints and
 * Schemas sections, each split into Added, Removed and Modified groups in that order.
 * GenerateInitialVersionMarkdown handles a version with nothing to compare against by listing
 * every endpoint, sorted by Path then Method, and every schema, sorted by Name. Both methods build
 * text in a StringBuilder. The section-based results are trimmed of trailing whitespace, while the
 * no-changes result keeps its final newline.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using System.Text;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Generates a markdown changelog from a version diff result.
/// </summary>
public static class ChangelogGenerator
{
    /// <summary>
    /// Builds a human-readable markdown changelog summarizing the differences between two API versions.
    /// </summary>
    /// <param name="diff">The version diff result containing endpoint and schema changes.</param>
    /// <param name="sourceVersionNumber">The version number of the older (source) version (e.g., "1.0").</param>
    /// <param name="targetVersionNumber">The version number of the newer (target) version (e.g., "2.0").</param>
    /// <returns>A markdown-formatted changelog string.</returns>
    public static string GenerateMarkdown(VersionDiffResultDto diff, string sourceVersionNumber, string targetVersionNumber)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"## Changes from v{sourceVersionNumber} to v{targetVersionNumber}");
        sb.AppendLine();

        // Only the six Summary counters decide this, not the change lists, so a diff whose lists
        // hold entries while every counter is zero is reported as unchanged.
        var hasChanges = diff.Summary.EndpointsAdded > 0 || diff.Summary.EndpointsRemoved > 0 ||
                         diff.Summary.EndpointsModified > 0 || diff.Summary.SchemasAdded > 0 ||
                         diff.Summary.SchemasRemoved > 0 || diff.Summary.SchemasModified > 0;

        if (!hasChanges)
        {
            // Returned without TrimEnd, so this text ends in a newline, unlike the other results.
            sb.AppendLine($"No changes detected from v{sourceVersionNumber}.");
            return sb.ToString();
        }

        // Summary
        sb.AppendLine("### Summary");
        // Zero counts are printed rather than skipped, e.g. 2, 0 and 1 render as "2 added, 0
        // removed, 1 modified".
        sb.AppendLine($"- **Endpoints**: {diff.Summary.EndpointsAdded} added, {diff.Summary.EndpointsRemoved} removed, {diff.Summary.EndpointsModified} modified");
        sb.AppendLine($"- **Schemas**: {diff.Summary.SchemasAdded} added, {diff.Summary.SchemasRemoved} removed, {diff.Summary.SchemasModified} modified");
        sb.AppendLine();

        // Endpoint changes
        if (diff.EndpointChanges.Count > 0)
        {
            sb.AppendLine("### Endpoints");
            sb.AppendLine();

            // Filtering keeps the diff's order within each group, and an entry whose ChangeType is
            // none of these three values appears in no group.
            var added = diff.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Added).ToList();
            var removed = diff.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Removed).ToList();
            var modified = diff.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Modified).ToList();

            if (added.Count > 0)
            {
                sb.AppendLine("#### Added");
                foreach (var change in added)
                {
                    // Added endpoints are described from Target, the newer side; a null Target
                    // would throw when its Method is read.
                    var ep = change.Target!;
                    // Null or empty summaries become "No description" so the bullet never ends in
                    // a bare dash.
                    var summary = string.IsNullOrEmpty(ep.Summary) ? "No description" : ep.Summary;
                    sb.AppendLine($"- `{ep.Method} {ep.Path}` - {summary}");
                }
                sb.AppendLine();
            }

            if (removed.Count > 0)
            {
                sb.AppendLine("#### Removed");
                foreach (var change in removed)
                {
                    // Removed endpoints only have a Source side, so their method, path and summary
                    // come from the older version.
                    var ep = change.Source!;
                    var summary = string.IsNullOrEmpty(ep.Summary) ? "No description" : ep.Summary;
                    sb.AppendLine($"- `{ep.Method} {ep.Path}` - {summary}");
                }
                sb.AppendLine();
            }

            if (modified.Count > 0)
            {
                sb.AppendLine("#### Modified");
                foreach (var change in modified)
                {
                    var ep = change.Target!;
                    // ChangedFields is joined with commas, e.g. ["summary", "parameters"] gives
                    // "Changed: summary, parameters"; a null or empty list falls back to "minor
                    // changes".
                    var fields = change.ChangedFields is { Count: > 0 }
                        ? string.Join(", ", change.ChangedFields)
                        : "minor changes";
                    sb.AppendLine($"- `{ep.Method} {ep.Path}` - Changed: {fields}");
                }
                sb.AppendLine();
            }
        }

        // Schema changes
        if (diff.SchemaChanges.Count > 0)
        {
            sb.AppendLine("### Schemas");
            sb.AppendLine();

            var added = diff.SchemaChanges.Where(s => s.ChangeType == DiffChangeType.Added).ToList();
            var removed = diff.SchemaChanges.Where(s => s.ChangeType == DiffChangeType.Removed).ToList();
            var modified = diff.SchemaChanges.Where(s => s.ChangeType == DiffChangeType.Modified).ToList();

            if (added.Count > 0)
            {
                sb.AppendLine("#### Added");
                foreach (var change in added)
                {
                    var schema = change.Target!;
                    // Added schemas show their type and property count, while removed ones below
                    // show only the type.
                    sb.AppendLine($"- **{schema.Name}** ({schema.SchemaType}, {schema.PropertyCount} properties)");
                }
                sb.AppendLine();
            }

            if (removed.Count > 0)
            {
                sb.AppendLine("#### Removed");
                foreach (var change in removed)
                {
                    var schema = change.Source!;
                    sb.AppendLine($"- **{schema.Name}** ({schema.SchemaType})");
                }
                sb.AppendLine();
            }

            if (modified.Count > 0)
            {
                sb.AppendLine("#### Modified");
                foreach (var change in modified)
                {
                    var schema = change.Target!;
                    var fields = change.ChangedFields is { Count: > 0 }
                        ? string.Join(", ", change.ChangedFields)
                        : "minor changes";
                    sb.AppendLine($"- **{schema.Name}** - Changed: {fields}");
                }
                sb.AppendLine();
            }
        }

        // TrimEnd drops the blank line left after the last section written.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Generates an initial changelog for the first version of a spec.
    /// </summary>
    /// <param name="endpoints">The endpoints in the version.</param>
    /// <param name="schemas">The schemas in the version.</param>
    /// <param name="versionNumber">The version number (e.g., "1.0").</param>
    /// <returns>A markdown-formatted changelog string.</returns>
    public static string GenerateInitialVersionMarkdown(
        IReadOnlyList<EndpointDto> endpoints,
        IReadOnlyList<SchemaDto> schemas,
        string versionNumber)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"## Initial Release: v{versionNumber}");
        sb.AppendLine();

        sb.AppendLine("### Summary");
        // Pluralises by count: 1 gives "1 endpoint", while 0 or 3 give "0 endpoints" or "3
        // endpoints".
        sb.AppendLine($"- **Endpoints**: {endpoints.Count} endpoint{(endpoints.Count != 1 ? "s" : "")}");
        sb.AppendLine($"- **Schemas**: {schemas.Count} schema{(schemas.Count != 1 ? "s" : "")}");
        sb.AppendLine();

        if (endpoints.Count > 0)
        {
            sb.AppendLine("### Endpoints");
            // Sorting makes the listing independent of input order and keeps routes that share a
            // path next to each other.
            foreach (var ep in endpoints.OrderBy(e => e.Path).ThenBy(e => e.Method))
            {
                var summary = string.IsNullOrEmpty(ep.Summary) ? "No description" : ep.Summary;
                sb.AppendLine($"- `{ep.Method} {ep.Path}` - {summary}");
            }
            sb.AppendLine();
        }

        if (schemas.Count > 0)
        {
            sb.AppendLine("### Schemas");
            foreach (var schema in schemas.OrderBy(s => s.Name))
            {
                sb.AppendLine($"- **{schema.Name}** ({schema.SchemaType}, {schema.PropertyCount} properties)");
            }
            sb.AppendLine();
        }

        return sb.ToString().TrimEnd();
    }
}
