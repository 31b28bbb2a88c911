/*
 * Reports one warning-level violation, tied to the specification's public id, when the
 * specification's version is null, empty or only whitespace; otherwise the rule yields nothing.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveApiVersionRule : SpecificationRule
{
    public override string Id => "must-have-api-version";
    public override string Name => "API must have a version";
    public override string Description => "The API specification should define a version string.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(ApiSpecification specification, ValidationContext context)
    {
        // A version made only of spaces, such as "  ", counts as missing here.
        if (string.IsNullOrWhiteSpace(specification.Version))
        {
            yield return CreateViolation("API specification is missing a version.", specification.PublicId);
        }
    }
}
