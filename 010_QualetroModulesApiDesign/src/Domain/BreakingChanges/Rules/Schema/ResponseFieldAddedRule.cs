/*
 * Reports each optional property added within a schema diff entry as non-breaking, giving the
 * property's name and its target type.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class ResponseFieldAddedRule : SchemaBreakingChangeRule
{
	public override string RuleId => "response-field-added";
	public override string Description => "Adding a response field is backward-compatible";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.PropertyChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var p in entry.PropertyChanges)
		{
			// Only IsRequired is tested here, which mirrors RequiredRequestFieldAddedRule: an
			// added property is reported either here as optional or there as required.
			if (p.ChangeType == DiffChangeType.Added && !p.IsRequired)
			{
				yield return CreateChange(
					ChangeClassification.NonBreaking,
					$"A new optional field '{p.PropertyName}' ({p.TargetType}) was added to schema '{schemaName}'.",
					schemaName);
			}
		}
	}
}
