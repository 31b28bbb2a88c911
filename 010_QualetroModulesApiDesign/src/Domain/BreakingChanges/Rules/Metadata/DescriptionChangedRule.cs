/*
 * Classifies schema description edits as non-breaking. Each modified schema entry whose changed
 * fields include "description" yields one NonBreaking change naming the schema, with no migration
 * hint. The rule is tagged Metadata but scans SchemaChanges only.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Metadata;
public class DescriptionChangedRule : IBreakingChangeRule
{
    public string RuleId => "description-changed";
    public string Description => "Changing a description is a documentation-only change";
    public DiffTarget Target => DiffTarget.Metadata;

    public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        foreach (var entry in context.SchemaChanges)
        {
            if (entry.ChangeType == DiffChangeType.Modified && entry.ChangedFields?.Contains("description") == true)
            {
                // The target name is preferred, and the source name is used when Target is null.
                var name = entry.Target?.Name ?? entry.Source.Name;
                yield return new ClassifiedChange(
                    ChangeClassification.NonBreaking,
                    RuleId,
                    Target,
                    $"Description changed for schema '{name}'.",
                    $"{name}");
            }
        }
    }
}
