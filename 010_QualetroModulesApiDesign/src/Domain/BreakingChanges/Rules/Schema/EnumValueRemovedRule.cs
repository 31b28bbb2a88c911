/*
 * Reports each enum value removed from a schema diff entry as breaking, with a hint to stop using
 * that value.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class EnumValueRemovedRule : SchemaBreakingChangeRule
{
	public override string RuleId => "enum-value-removed";
	public override string Description => "Removing an enum value breaks consumers who use it";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.EnumChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var ev in entry.EnumChanges)
		{
			// This matches DraftChangeClassifier, where a removed enum value is likewise a review
			// reason while an added one is not.
			if (ev.ChangeType == DiffChangeType.Removed)
			{
				yield return CreateChange(
					ChangeClassification.Breaking,
					$"Enum value '{ev.Value}' was removed from schema '{schemaName}'.",
					schemaName,
					migrationHint: $"Remove usage of '{ev.Value}'. Check the schema for valid values.");
			}
		}
	}
}
