/*
 * Implements IStyleGuideRule directly instead of using a base class. It walks the tags in the
 * validation context and yields one Info-level violation per tag whose description is blank.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveTagDescriptionRule : IStyleGuideRule
{
    public string Id => "must-have-tag-description";
    public string Name => "Tags should have descriptions";
    public string Description => "Each endpoint tag should have a description to document the group's purpose.";
    public RuleCategory Category => RuleCategory.Completeness;
    public RuleSeverity DefaultSeverity => RuleSeverity.Info;
    public RuleTarget Target => RuleTarget.Specification;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        // No tags means no violations. Each violation carries the tag's name and public id to
        // locate it.
        foreach (var tag in context.EndpointTags)
        {
            if (string.IsNullOrWhiteSpace(tag.Description))
            {
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    $"Tag '{tag.Name}' is missing a description.",
                    tag.Name,
                    tag.PublicId);
            }
        }
    }
}
