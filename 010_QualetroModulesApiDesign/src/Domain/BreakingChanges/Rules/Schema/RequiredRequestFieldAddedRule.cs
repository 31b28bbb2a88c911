/*
 * Flags as breaking each property added as required within a schema diff entry, with a hint
 * telling clients to send the field when using that schema.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class RequiredRequestFieldAddedRule : SchemaBreakingChangeRule
{
	public override string RuleId => "required-request-field-added";
	public override string Description => "Adding a required field to a schema breaks consumers who don't send it";

	protected override IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context)
	{
		if (entry.PropertyChanges is null) yield break;

		var schemaName = entry.Target?.Name ?? entry.Source.Name;
		foreach (var p in entry.PropertyChanges)
		{
			// ResponseFieldAddedRule tests the same Added type with IsRequired false, so the two
			// conditions split every added property between the two rules.
			if (p.ChangeType == DiffChangeType.Added && p.IsRequired)
			{
				yield return CreateChange(
					ChangeClassification.Breaking,
					$"A new required field '{p.PropertyName}' ({p.TargetType}) was added to schema '{schemaName}'.",
					schemaName,
					migrationHint: $"Update your client to include the '{p.PropertyName}' field in requests using the '{schemaName}' schema.");
			}
		}
	}
}
