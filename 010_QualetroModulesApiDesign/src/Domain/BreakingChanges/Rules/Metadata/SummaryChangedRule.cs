/*
 * Marks endpoint summary edits as non-breaking. A modified entry whose changed fields include
 * "summary" yields one NonBreaking change, labelled by the target method and path and carrying no
 * migration hint.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Metadata;
public class SummaryChangedRule : EndpointBreakingChangeRule
{
    public override string RuleId => "summary-changed";
    public override string Description => "Changing an endpoint summary is a documentation-only change";

    protected override IEnumerable<ClassifiedChange> EvaluateEndpoint(EndpointDiffEntry entry, DiffAnalysisContext context)
    {
        if (entry.ChangeType != DiffChangeType.Modified) yield break;
        if (entry.ChangedFields?.Contains("summary") != true) yield break;
        // Modified entries are labelled by their new endpoint, so Target is read.
        var after = entry.Target!;

        yield return CreateChange(
            ChangeClassification.NonBreaking,
            $"Summary changed for endpoint {after.Method} {after.Path}.",
            $"{after.Method} {after.Path}");
    }
}
