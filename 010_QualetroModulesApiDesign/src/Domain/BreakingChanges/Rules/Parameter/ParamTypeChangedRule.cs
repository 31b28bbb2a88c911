/*
 * Flags parameter type changes as breaking. For each endpoint entry, each modified parameter whose
 * changed fields include "schemaType" yields one Breaking change quoting the old SchemaType from
 * Source and the new one from Target. Endpoint entries without a parameter change list are
 * skipped.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Parameter;
public class ParamTypeChangedRule : IBreakingChangeRule
{
    public string RuleId => "param-type-changed";
    public string Description => "Changing a parameter's type breaks existing API consumers";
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
                if (param.ChangeType == DiffChangeType.Modified)
                {
                    // Modifications without "schemaType" yield nothing. For example, id going from
                    // 'integer' to 'string' yields "Parameter 'id' type changed from 'integer' to
                    // 'string'".
                    if (param.ChangedFields?.Contains("schemaType") == true)
                    {
                        yield return new ClassifiedChange(
                            ChangeClassification.Breaking,
                            RuleId,
                            Target,
                            $"Parameter '{param.Target.Name}' type changed from '{param.Source.SchemaType}' to '{param.Target.SchemaType}' on {ep.Method} {ep.Path}.",
                            $"{ep.Method} {ep.Path}",
                            $"Update your client to send '{param.Target.Name}' as '{param.Target.SchemaType}' instead of '{param.Source.SchemaType}'.");
                    }
                }
            }
        }
    }
}
