/*
 * Reports an endpoint newly marked deprecated. Only a modified entry qualifies, and its changed
 * fields must include "deprecated", its source must not be deprecated and its target must be. Such
 * an entry yields one Deprecated change through the base class's CreateChange, keyed by the new
 * method and path.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Endpoint;
public class EndpointDeprecatedRule : EndpointBreakingChangeRule
{
    public override string RuleId => "endpoint-deprecated";
    public override string Description => "Marking an endpoint as deprecated signals future removal";

    protected override IEnumerable<ClassifiedChange> EvaluateEndpoint(EndpointDiffEntry entry, DiffAnalysisContext context)
    {
        if (entry.ChangeType != DiffChangeType.Modified) yield break;
        if (entry.ChangedFields?.Contains("deprecated") != true) yield break;
        // Skipping sources that are already deprecated reports only the false-to-true transition,
        // so true to true or true to false yields nothing.
        if (entry.Source?.IsDeprecated == true) yield break;
        if (entry.Target?.IsDeprecated != true) yield break;

        var after = entry.Target!;
        yield return CreateChange(
            ChangeClassification.Deprecated,
            $"Endpoint {after.Method} {after.Path} was marked as deprecated.",
            $"{after.Method} {after.Path}",
            "This endpoint will be removed in a future version. Migrate to the recommended alternative.");
    }
}
