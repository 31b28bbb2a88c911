/*
 * Reports each enum value added in a schema diff entry as non-breaking. The schema is named by its
 * target name, or by its source name when the target is null.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class EnumValueAddedRule : SchemaBreakingChangeRule
{
	public override string RuleId => "enum-value-added";
	public override string Description => "Adding an enum value is backward-compatible";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.EnumChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var ev in entry.EnumChanges)
		{
			// Removed values fail this test and are reported by EnumValueRemovedRule.
			if (ev.ChangeType == DiffChangeType.Added)
			{
				yield return CreateChange(
					ChangeClassification.NonBreaking,
					$"New enum value '{ev.Value}' was added to schema '{schemaName}'.",
					schemaName);
			}
		}
	}
}
