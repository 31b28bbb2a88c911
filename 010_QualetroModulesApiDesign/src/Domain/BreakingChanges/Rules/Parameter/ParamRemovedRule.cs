/*
 * Walks the parameter changes nested under every endpoint entry. It yields one Breaking change for
 * each removed parameter, naming the parameter's location and name from its Source together with
 * the endpoint's method and path.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Parameter;
public class ParamRemovedRule : IBreakingChangeRule
{
    public string RuleId => "param-removed";
    public string Description => "Removing a parameter breaks existing API consumers who send it";
    public DiffTarget Target => DiffTarget.Parameter;

    public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        foreach (var entry in context.EndpointChanges)
        {
            // Endpoint entries without a parameter change list are skipped.
            if (entry.ParameterChanges == null) continue;
            // A modified endpoint is labelled with its new method and path, and an entry with no
            // Target falls back to Source.
            var ep = entry.Target ?? entry.Source;
            foreach (var param in entry.ParameterChanges)
            {
                // A removed parameter exists only in the old spec, so its name and location come
                // from param.Source.
                if (param.ChangeType == DiffChangeType.Removed)
                {
                    yield return new ClassifiedChange(
                        ChangeClassification.Breaking,
                        RuleId,
                        Target,
                        $"The {param.Source.Location} parameter '{param.Source.Name}' was removed from {ep.Method} {ep.Path}.",
                        $"{ep.Method} {ep.Path}",
                        $"Remove the '{param.Source.Name}' parameter from your client requests to {ep.Method} {ep.Path}.");
                }
            }
        }
    }
}
