/*
 * Flags as breaking each property that a schema diff entry marks as modified from optional to
 * required, with a hint to always include the field.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class SchemaFieldMadeRequiredRule : SchemaBreakingChangeRule
{
	public override string RuleId => "schema-field-made-required";
	public override string Description => "Making an existing optional field required breaks consumers who don't send it";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.PropertyChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var p in entry.PropertyChanges)
		{
			// Example: a diff with SourceRequired false and TargetRequired true matches. A change
			// from true to false goes to SchemaFieldMadeOptionalRule, and a modified entry with
			// unchanged flags means only the type differed.
			if (p.ChangeType == DiffChangeType.Modified && !p.SourceRequired && p.TargetRequired)
			{
				yield return CreateChange(
					ChangeClassification.Breaking,
					$"Field '{p.PropertyName}' was made required on schema '{schemaName}'.",
					schemaName,
					migrationHint: $"Ensure your client always includes the '{p.PropertyName}' field when using the '{schemaName}' schema.");
			}
		}
	}
}
