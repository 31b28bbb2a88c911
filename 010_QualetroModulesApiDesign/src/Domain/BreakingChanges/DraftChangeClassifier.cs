using System.Text.Json;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

/// <summary>
/// Shared change classification for draft re-analysis.
///
/// Endpoint changes are classified by an allowlist: only additions and
/// metadata-only edits are safe (rule id constants below); every other
/// rule id is the complement and therefore need-review. Schema changes
/// are classified structurally; JSON Schema extraction lives in
/// SchemaPropertyDiffer.
/// </summary>
public static class DraftChangeClassifier
{
	/// <summary>Rule ids that are definitively safe — only additions and metadata-only edits.</summary>
	private static readonly HashSet<string> Safe = new(StringComparer.Ordinal)
	{
		EndpointCreated,
		EndpointMetadataChanged
	};

	/// <summary>
	/// Rule ids are matched by ordinal string comparison, so a rename here changes which stored ids
	/// count as safe.
	/// </summary>
	public const string EndpointCreated = "endpoint-created";
	public const string EndpointRemoved = "endpoint-removed";
	public const string EndpointPathChanged = "endpoint-path-changed";
	public const string EndpointMethodChanged = "endpoint-method-changed";
	public const string EndpointMetadataChanged = "endpoint-metadata-changed";
	public const string SchemaChanged = "schema-changed";
	public const string SchemaRemoved = "schema-removed";

	/// <summary>
	/// One detected change awaiting classification; EndpointPath and EndpointMethod stay null for
	/// schema-level changes.
	/// </summary>
	public readonly record struct DraftChange(
		string RuleId,
		string Description,
		string? EndpointPath = null,
		string? EndpointMethod = null);

	/// <summary>Determines whether a rule id is definitively safe; everything else needs manual review.</summary>
	public static bool IsSafe(string ruleId) => Safe.Contains(ruleId);

	/// <summary>Whether a rule id indicates need-review (possibly breaking) change.</summary>
	public static bool NeedsReview(string ruleId) => !IsSafe(ruleId);

	/// <summary>
	/// Classifies a structured schema property diff (from SchemaPropertyDiffer).
	/// Returns (hasNewNeedReview, description) where true means at least one removed/modified
	/// field was found that needs review.
	/// </summary>
	public static (bool HasNew, string Description) ClassifySchemaPropertyChanges(
		IReadOnlyList<SchemaPropertyDiffEntry> propertyChanges,
		IReadOnlyList<EnumValueDiffEntry> enumChanges)
	{
		// An empty list means no review is needed and the method returns (false, empty string).
		List<string> reviewReasons = [];

		foreach (var p in propertyChanges)
		{
			switch (p.ChangeType)
			{
				case DiffChangeType.Removed:
					reviewReasons.Add($"field '{p.PropertyName}' was removed");
					break;

				case DiffChangeType.Added:
					// Adding an optional field is never a review reason here; only a required
					// addition is.
					if (p.IsRequired)
						reviewReasons.Add($"required field '{p.PropertyName}' was added");
					break;

				case DiffChangeType.Modified:
					if (p.SourceType != p.TargetType)
						reviewReasons.Add($"field '{p.PropertyName}' changed type from {p.SourceType} to {p.TargetType}");
					// Loosening a requirement is still flagged for review, which differs from
					// SchemaFieldMadeOptionalRule treating it as non-breaking.
					if (!p.SourceRequired && p.TargetRequired)
						reviewReasons.Add($"field '{p.PropertyName}' became required");
					else if (p.SourceRequired && !p.TargetRequired)
						reviewReasons.Add($"field '{p.PropertyName}' is no longer required");
					break;
			}
		}

		// Only removed enum values count; added values are compatible for existing consumers.
		foreach (var v in enumChanges)
		{
			if (v.ChangeType == DiffChangeType.Removed)
				reviewReasons.Add($"enum value '{v.Value}' was removed");
		}

		if (reviewReasons.Count == 0)
			return (false, string.Empty);

		// Reasons are joined and the first letter is capitalized, e.g. "field 'a' was removed;
		// enum value 'x' was removed." becomes "Field 'a' was removed; enum value 'x' was
		// removed.". The reason is never empty here, so indexing position 0 is in range.
		var reason = string.Join("; ", reviewReasons) + ".";
		return (true, char.ToUpperInvariant(reason[0]) + reason[1..]);
	}
}
