/*
 * Flags as breaking each modified property whose type name differs between source and target, with
 * a hint that names both types.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class ResponseTypeChangedRule : SchemaBreakingChangeRule
{
	public override string RuleId => "response-type-changed";
	public override string Description => "Changing a response field's type breaks consumers who parse it";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.PropertyChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var p in entry.PropertyChanges)
		{
			// A modified entry whose only difference is required-ness fails this type test and is
			// left to the made-required and made-optional rules. An entry that changes both type
			// and required-ness is reported by this rule and by one of those.
			if (p.ChangeType == DiffChangeType.Modified && p.SourceType != p.TargetType)
			{
				yield return CreateChange(
					ChangeClassification.Breaking,
					$"Field '{p.PropertyName}' type changed from '{p.SourceType}' to '{p.TargetType}' in schema '{schemaName}'.",
					schemaName,
					migrationHint: $"Update your client to handle '{p.PropertyName}' as '{p.TargetType}' instead of '{p.SourceType}'.");
			}
		}
	}
}
