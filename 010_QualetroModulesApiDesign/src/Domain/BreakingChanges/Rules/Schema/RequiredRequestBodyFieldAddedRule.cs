/*
 * Unlike the schema rules, this walks endpoint diffs directly and flags as breaking each property
 * added as required to an endpoint's request body. The change is attributed to the endpoint's
 * method and path rather than to a schema name.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

public class RequiredRequestBodyFieldAddedRule : IBreakingChangeRule
{
	public string RuleId => "required-request-body-field-added";
	public string Description => "Adding a required field to a request body breaks consumers who don't send it";
	public DiffTarget Target => DiffTarget.Schema;

	public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
	{
		foreach (var ep in context.EndpointChanges)
		{
			var props = ep.RequestBodyChange?.PropertyChanges;
			// An endpoint with no request body diff, or with one that has no property changes,
			// yields null through the null-conditional chain and is skipped.
			if (props is null) continue;

			var endpoint = ep.Target ?? ep.Source;
			foreach (var p in props)
			{
				// SchemaPropertyDiffer builds Added entries with TargetRequired equal to
				// IsRequired, so testing TargetRequired here selects the same additions that
				// IsRequired would.
				if (p.ChangeType == DiffChangeType.Added && p.TargetRequired)
				{
					yield return new ClassifiedChange(
						ChangeClassification.Breaking, RuleId, Target,
						$"A new required field '{p.PropertyName}' ({p.TargetType}) was added to the request body of {endpoint.Method} {endpoint.Path}.",
						AffectedEntity: $"{endpoint.Method} {endpoint.Path}",
						MigrationHint: $"Update your client to include the '{p.PropertyName}' field in the request body of {endpoint.Method} {endpoint.Path}.");
				}
			}
		}
	}
}
