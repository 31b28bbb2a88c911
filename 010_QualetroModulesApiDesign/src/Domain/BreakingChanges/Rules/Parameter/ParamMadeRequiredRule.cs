/*
 * Flags as breaking each parameter that an endpoint diff marks as modified from optional to
 * required. The endpoint is named by its target side, or by its source side when the target is
 * null, and the hint tells clients to always send the parameter.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Parameter;

public class ParamMadeRequiredRule : IBreakingChangeRule
{
	public string RuleId => "param-made-required";
	public string Description => "Making an optional parameter required breaks existing consumers";
	public DiffTarget Target => DiffTarget.Parameter;

	public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
	{
		foreach (var ep in context.EndpointChanges)
		{
			if (ep.ParameterChanges is null) continue;

			var endpoint = ep.Target ?? ep.Source;
			foreach (var p in ep.ParameterChanges)
			{
				// Each lifted comparison is false when its side is null, so a parameter diff
				// missing either side is skipped, and required-to-optional edits fall through
				// unreported.
				if (p.ChangeType == DiffChangeType.Modified
					&& p.Source?.Required == false
					&& p.Target?.Required == true)
				{
					yield return new ClassifiedChange(
						ChangeClassification.Breaking, RuleId, Target,
						$"Parameter '{p.Target.Name}' was made required on {endpoint.Method} {endpoint.Path}.",
						AffectedEntity: $"{endpoint.Method} {endpoint.Path}",
						MigrationHint: $"Ensure your client always includes the '{p.Target.Name}' parameter when calling {endpoint.Method} {endpoint.Path}.");
				}
			}
		}
	}
}
