/*
 * Reports response documentation edits on endpoints as non-breaking. For each endpoint entry that
 * has response changes, a modified response whose changed fields consist of "description" alone
 * yields one NonBreaking change. The change is keyed by the endpoint's method and path. No field
 * named for examples is inspected.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Metadata;
public class ExampleChangedRule : IBreakingChangeRule
{
    public string RuleId => "example-changed";
    public string Description => "Changing examples is a documentation-only change";
    public DiffTarget Target => DiffTarget.Metadata;

    public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        foreach (var entry in context.EndpointChanges)
        {
            if (entry.ResponseChanges != null)
            {
                // Target is preferred so the label shows the new method and path, and Source is
                // used when Target is null.
                var ep = entry.Target ?? entry.Source;
                foreach (var resp in entry.ResponseChanges)
                {
                    // A response whose changed fields hold "description" plus anything else, for
                    // example {description, schema}, yields nothing here.
                    if (resp.ChangeType == DiffChangeType.Modified)
                    {
                        // If only the description changed, it's non-breaking.
                        if (resp.ChangedFields?.Contains("description") == true && resp.ChangedFields.Count == 1)
                        {
                            // The status code is read from the modified response's Target.
                            yield return new ClassifiedChange(
                                ChangeClassification.NonBreaking,
                                RuleId,
                                Target,
                                $"Response documentation changed for status {resp.Target.StatusCode} on {ep.Method} {ep.Path}.",
                                $"{ep.Method} {ep.Path}");
                        }
                    }
                }
            }
        }
    }
}
