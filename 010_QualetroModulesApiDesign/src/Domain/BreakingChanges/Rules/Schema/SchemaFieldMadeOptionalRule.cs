/*
 * Reports as non-breaking each property that a schema diff entry marks as modified from required
 * to optional.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class SchemaFieldMadeOptionalRule : SchemaBreakingChangeRule
{
	public override string RuleId => "schema-field-made-optional";
	public override string Description => "Making an existing required field optional is a non-breaking contract relaxation";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.PropertyChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var p in entry.PropertyChanges)
		{
			// The same entry can also carry a type change, which ResponseTypeChangedRule reports
			// separately. DraftChangeClassifier, by contrast, lists a required-to-optional edit as
			// a review reason.
			if (p.ChangeType == DiffChangeType.Modified && p.SourceRequired && !p.TargetRequired)
			{
				yield return CreateChange(
					ChangeClassification.NonBreaking,
					$"Field '{p.PropertyName}' was made optional on schema '{schemaName}'.",
					schemaName);
			}
		}
	}
}
