/*
 * Warns about tag names in the specification's tag list that repeat, ignoring case. Every
 * occurrence after the first is reported, keyed by its own name and public ID.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class TagsMustBeUniqueRule : IStyleGuideRule
{
    public string Id => "tags-must-be-unique";
    public string Name => "Tag names must be unique";
    public string Description => "Each tag name must be unique within the specification to avoid ambiguity.";
    public RuleCategory Category => RuleCategory.BestPractice;
    public RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public RuleTarget Target => RuleTarget.Specification;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        // "Pets" and "pets" fall into the same group because of the case-insensitive comparer.
        var duplicates = context.EndpointTags
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (var group in duplicates)
        {
            // The first tag in each group is kept. Each later one produces a message that uses its
            // own spelling, so "Pets" then "pets" reports "pets".
            foreach (var tag in group.Skip(1))
            {
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    $"Duplicate tag name '{tag.Name}'.",
                    tag.Name,
                    tag.PublicId);
            }
        }
    }
}
