/*
 * Emits a non-breaking change for each parameter added as optional to a changed endpoint. It walks
 * every endpoint diff in the context and each of that diff's parameter diffs.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Parameter;

public class OptionalParamAddedRule : IBreakingChangeRule
{
	public string RuleId => "optional-param-added";
	public string Description => "Adding an optional parameter is backward-compatible";
	public DiffTarget Target => DiffTarget.Parameter;

	public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
	{
		foreach (var ep in context.EndpointChanges)
		{
			if (ep.ParameterChanges is null) continue;

			var endpoint = ep.Target ?? ep.Source;
			foreach (var p in ep.ParameterChanges)
			{
				// A null Target makes the lifted comparison false, so only added parameters whose
				// target side is present and explicitly not required qualify. That also guarantees
				// p.Target is non-null in the message below.
				if (p.ChangeType == DiffChangeType.Added && p.Target?.Required == false)
				{
					yield return new ClassifiedChange(
						ChangeClassification.NonBreaking, RuleId, Target,
						$"A new optional {p.Target.Location} parameter '{p.Target.Name}' was added to {endpoint.Method} {endpoint.Path}.",
						AffectedEntity: $"{endpoint.Method} {endpoint.Path}");
				}
			}
		}
	}
}
