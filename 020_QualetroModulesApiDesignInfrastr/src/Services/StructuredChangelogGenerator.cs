/*
 * Turns an API version diff into a flat list of changelog entries and totals for breaking,
 * non-breaking and deprecated changes. Generate runs the injected analyzer over the diff and maps
 * each classified change to an entry, using two static tables keyed by rule id for the title and
 * the category. It then adds "added" entries for new endpoints and schemas that no classified
 * change names, and counts those as non-breaking. GenerateInitial builds the same kind of "added"
 * entries for a first version, with no diff and no analyzer. It sorts endpoints and schemas so
 * that the output does not depend on input order.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Structured changelog entries together with the number of breaking, non-breaking and deprecated changes.
/// </summary>
public record StructuredChangelogResult(
    List<ChangelogEntryDto> Entries,
    int BreakingCount,
    int NonBreakingCount,
    int DeprecatedCount);

/// <summary>
/// Generates a stable, structured changelog from a version diff and classification results.
/// Ensures deterministic output with stable code identifiers and structured severity classification.
/// </summary>
public class StructuredChangelogGenerator
{
    /// <summary>
    /// Generate is the only method that uses the analyzer; GenerateInitial and the helpers are
    /// independent of it.
    /// </summary>
    private readonly BreakingChangeAnalyzer _analyzer;

    public StructuredChangelogGenerator(BreakingChangeAnalyzer analyzer)
    {
        _analyzer = analyzer;
    }

    /// <summary>
    /// Generate a structured changelog from a version diff result.
    /// </summary>
    public StructuredChangelogResult Generate(VersionDiffResultDto diff)
    {
        // The breaking and deprecated totals from this analysis are passed through unchanged, and
        // only the non-breaking total is raised further down.
        var analysis = _analyzer.Analyze(diff);
        var entries = new List<ChangelogEntryDto>();

        // Convert classified changes to changelog entries
        foreach (var change in analysis.Changes)
        {
            // Classified entries come first, in the analyzer's order, and the synthetic "added"
            // entries follow them in diff order.
            entries.Add(MapClassifiedChange(change));
        }

        // Also add entries for "added" changes that don't have classifications
        var classifiedEndpointKeys = new HashSet<string>(analysis.Changes
            .Where(c => c.Target == DiffTarget.Endpoint && c.AffectedEntity != null)
            .Select(c => c.AffectedEntity!));

        foreach (var ec in diff.EndpointChanges)
        {
            if (ec.ChangeType == DiffChangeType.Added)
            {
                var ep = ec.Target;
                // The key is the method and path joined by one space, for example "GET /users". An
                // added endpoint is skipped only when a classified endpoint change has exactly
                // this string as its AffectedEntity.
                var key = $"{ep.Method} {ep.Path}";
                if (!classifiedEndpointKeys.Contains(key))
                {
                    // The summary is appended with a leading space only when it is non-empty,
                    // giving "Endpoint GET /users was added. Lists users." or just "Endpoint GET
                    // /users was added."
                    entries.Add(new ChangelogEntryDto(
                        Title: $"New endpoint: {key}",
                        Description: $"Endpoint {key} was added.{(string.IsNullOrEmpty(ep.Summary) ? "" : " " + ep.Summary)}",
                        Category: "added",
                        Classification: "nonBreaking",
                        MigrationHint: null,
                        AffectedEntity: key,
                        RuleId: "endpoint-added"));
                }
            }
        }

        // Schemas are matched by exact name with the default string comparer, so a classified
        // change on "User" does not hide an added schema named "user".
        var classifiedSchemaNames = new HashSet<string>(analysis.Changes
            .Where(c => c.Target == DiffTarget.Schema && c.AffectedEntity != null)
            .Select(c => c.AffectedEntity!));

        foreach (var sc in diff.SchemaChanges)
        {
            if (sc.ChangeType == DiffChangeType.Added)
            {
                var schema = sc.Target;
                if (!classifiedSchemaNames.Contains(schema.Name))
                {
                    entries.Add(new ChangelogEntryDto(
                        Title: $"New schema: {schema.Name}",
                        Description: $"Schema '{schema.Name}' ({schema.SchemaType}, {schema.PropertyCount} properties) was added.",
                        Category: "added",
                        Classification: "nonBreaking",
                        MigrationHint: null,
                        AffectedEntity: schema.Name,
                        RuleId: "schema-added"));
                }
            }
        }

        // The extra non-breaking count comes from scanning the finished entries for the two
        // "added" rule ids. For example, 3 non-breaking changes from the analyzer plus 2 new
        // endpoints and 1 new schema give a total of 6.
        return new StructuredChangelogResult(
            Entries: entries,
            BreakingCount: analysis.BreakingCount,
            NonBreakingCount: analysis.NonBreakingCount + entries.Count(e => e.RuleId is "endpoint-added" or "schema-added"),
            DeprecatedCount: analysis.DeprecatedCount);
    }

    /// <summary>
    /// Generate a changelog from scratch (no previous version).
    /// Lists all endpoints and schemas as "Added".
    /// </summary>
    public List<ChangelogEntryDto> GenerateInitial(
        IReadOnlyList<EndpointDto> endpoints,
        IReadOnlyList<SchemaDto> schemas)
    {
        var entries = new List<ChangelogEntryDto>();

        // Sorting by path and then by method keeps the order stable across calls; for example, GET
        // /users and POST /users end up next to each other, ordered by method.
        foreach (var ep in endpoints.OrderBy(e => e.Path).ThenBy(e => e.Method))
        {
            var key = $"{ep.Method} {ep.Path}";
            var summary = string.IsNullOrEmpty(ep.Summary) ? "" : " " + ep.Summary;
            entries.Add(new ChangelogEntryDto(
                Title: $"New endpoint: {key}",
                Description: $"Endpoint {key} was added.{summary}",
                Category: "added",
                Classification: "nonBreaking",
                MigrationHint: null,
                AffectedEntity: key,
                RuleId: "endpoint-added"));
        }

        // Schema entries always follow all endpoint entries and are sorted by name.
        foreach (var schema in schemas.OrderBy(s => s.Name))
        {
            entries.Add(new ChangelogEntryDto(
                Title: $"New schema: {schema.Name}",
                Description: $"Schema '{schema.Name}' ({schema.SchemaType}, {schema.PropertyCount} properties) was added.",
                Category: "added",
                Classification: "nonBreaking",
                MigrationHint: null,
                AffectedEntity: schema.Name,
                RuleId: "schema-added"));
        }

        // Unlike Generate, this returns no totals; every entry here is nonBreaking with category
        // "added".
        return entries;
    }

    // --- Helpers ---

    private static ChangelogEntryDto MapClassifiedChange(ClassifiedChange change)
    {
        var title = GenerateTitle(change);
        var category = GetCategory(change.RuleId);
        // Any classification value not listed here is reported as "nonBreaking".
        var classification = change.Classification switch
        {
            ChangeClassification.Breaking => "breaking",
            ChangeClassification.NonBreaking => "nonBreaking",
            ChangeClassification.Deprecated => "deprecated",
            _ => "nonBreaking"
        };

        return new ChangelogEntryDto(
            Title: title,
            Description: change.Description,
            Category: category,
            Classification: classification,
            MigrationHint: change.MigrationHint,
            AffectedEntity: change.AffectedEntity,
            RuleId: change.RuleId);
    }

    private static string GenerateTitle(ClassifiedChange change)
    {
        // A rule id missing from the title table falls back to "API change". For example,
        // "endpoint-removed" with entity "GET /users" becomes "Endpoint removed: GET /users", and
        // with a null entity the title is just "Endpoint removed".
        var baseTitle = RuleTitleMap.GetValueOrDefault(change.RuleId, "API change");
        return change.AffectedEntity != null ? $"{baseTitle}: {change.AffectedEntity}" : baseTitle;
    }

    /// <summary>
    /// Rule ids that are not in the table get the category "changed".
    /// </summary>
    private static string GetCategory(string ruleId) => RuleCategoryMap.GetValueOrDefault(ruleId, "changed");

    /// <summary>
    /// Category per rule id. Most removals map to "removed", but "enum-value-removed" maps to
    /// "changed". The set of ids matches the title table, so a new rule needs an entry in both
    /// tables, or it falls back to "changed" and "API change".
    /// </summary>
    private static readonly Dictionary<string, string> RuleCategoryMap = new()
    {
        ["endpoint-removed"] = "removed",
        ["endpoint-method-changed"] = "changed",
        ["endpoint-path-changed"] = "changed",
        ["endpoint-deprecated"] = "deprecated",
        ["required-param-added"] = "changed",
        ["param-removed"] = "removed",
        ["param-type-changed"] = "changed",
        ["param-made-required"] = "changed",
        ["optional-param-added"] = "added",
        ["response-field-removed"] = "removed",
        ["response-type-changed"] = "changed",
        ["required-request-field-added"] = "changed",
        ["schema-field-made-required"] = "changed",
        ["schema-field-made-optional"] = "changed",
        ["enum-value-removed"] = "changed",
        ["response-field-added"] = "added",
        ["enum-value-added"] = "added",
        ["description-changed"] = "changed",
        ["summary-changed"] = "changed",
        ["example-changed"] = "changed",
    };

    /// <summary>
    /// Human-readable title prefix per rule id, followed by the affected entity when there is one.
    /// </summary>
    private static readonly Dictionary<string, string> RuleTitleMap = new()
    {
        ["endpoint-removed"] = "Endpoint removed",
        ["endpoint-method-changed"] = "HTTP method changed",
        ["endpoint-path-changed"] = "Endpoint path changed",
        ["endpoint-deprecated"] = "Endpoint deprecated",
        ["required-param-added"] = "Required parameter added",
        ["param-removed"] = "Parameter removed",
        ["param-type-changed"] = "Parameter type changed",
        ["param-made-required"] = "Parameter made required",
        ["optional-param-added"] = "Optional parameter added",
        ["response-field-removed"] = "Response field removed",
        ["response-type-changed"] = "Response type changed",
        ["required-request-field-added"] = "Required request field added",
        ["schema-field-made-required"] = "Field made required",
        ["schema-field-made-optional"] = "Field made optional",
        ["enum-value-removed"] = "Enum value removed",
        ["response-field-added"] = "Response field added",
        ["enum-value-added"] = "Enum value added",
        ["description-changed"] = "Description updated",
        ["summary-changed"] = "Summary updated",
        ["example-changed"] = "Example updated",
    };
}
