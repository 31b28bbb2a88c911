/*
 * Flags as breaking each property removed from a schema diff entry, whether or not it was
 * required, with a hint to drop client references to it.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class ResponseFieldRemovedRule : SchemaBreakingChangeRule
{
	public override string RuleId => "response-field-removed";
	public override string Description => "Removing a response field breaks consumers who depend on it";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.PropertyChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var p in entry.PropertyChanges)
		{
			// When the entries come from SchemaPropertyDiffer, a nested removal carries its full
			// path, such as 'address.street' or 'items[].id', and that path is what the message
			// shows.
			if (p.ChangeType == DiffChangeType.Removed)
			{
				yield return CreateChange(
					ChangeClassification.Breaking,
					$"The field '{p.PropertyName}' was removed from schema '{schemaName}'.",
					schemaName,
					migrationHint: $"Remove references to the '{p.PropertyName}' field in your client code.");
			}
		}
	}
}
