/*
 * Yields one Breaking change for every endpoint entry of type Removed, described by the source
 * method and path. This includes removals that the method- and path-change rules also pair.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Endpoint;
public class EndpointRemovedRule : EndpointBreakingChangeRule
{
    public override string RuleId => "endpoint-removed";
    public override string Description => "Removing an endpoint breaks existing API consumers";

    protected override IEnumerable<ClassifiedChange> EvaluateEndpoint(EndpointDiffEntry entry, DiffAnalysisContext context)
    {
        if (entry.ChangeType != DiffChangeType.Removed) yield break;
        // A removed endpoint exists only in the old spec, so its details are read from Source.
        var before = entry.Source!;

        yield return CreateChange(
            ChangeClassification.Breaking,
            $"Endpoint {before.Method} {before.Path} was removed.",
            $"{before.Method} {before.Path}",
            "Remove all client code that calls this endpoint, or use an alternative endpoint.");
    }
}
