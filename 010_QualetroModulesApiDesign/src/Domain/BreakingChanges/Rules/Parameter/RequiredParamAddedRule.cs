/*
 * Flags newly added required parameters as breaking. For each endpoint entry with parameter
 * changes, an added parameter whose Target.Required is true yields one Breaking change naming its
 * location and name. Added parameters that are not required yield nothing.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Parameter;
public class RequiredParamAddedRule : IBreakingChangeRule
{
    public string RuleId => "required-param-added";
    public string Description => "Adding a required parameter breaks existing API consumers";
    public DiffTarget Target => DiffTarget.Parameter;

    public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        foreach (var entry in context.EndpointChanges)
        {
            if (entry.ParameterChanges == null) continue;
            // The label prefers the endpoint's Target and falls back to Source when Target is
            // null.
            var ep = entry.Target ?? entry.Source;
            foreach (var param in entry.ParameterChanges)
            {
                if (param.ChangeType == DiffChangeType.Added)
                {
                    // The comparison is against true, so a null Target or a Required that is false
                    // or null counts as optional and is not reported.
                    if (param.Target?.Required == true)
                    {
                        yield return new ClassifiedChange(
                            ChangeClassification.Breaking,
                            RuleId,
                            Target,
                            $"A new required {param.Target.Location} parameter '{param.Target.Name}' was added to {ep.Method} {ep.Path}.",
                            $"{ep.Method} {ep.Path}",
                            $"Update your client to include the '{param.Target.Name}' parameter in all requests to {ep.Method} {ep.Path}.");
                    }
                }
            }
        }
    }
}
