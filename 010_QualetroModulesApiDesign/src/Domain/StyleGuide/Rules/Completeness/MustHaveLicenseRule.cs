/*
 * Yields one Info-level violation, located by the specification's public id, when the
 * specification carries no license identifier.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveLicenseRule : SpecificationRule
{
    public override string Id => "must-have-license";
    public override string Name => "API must have a license";
    public override string Description => "The API specification should include a license identifier.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateSpecification(
        ApiSpecification specification,
        ValidationContext context)
    {
        // Null, empty or whitespace-only identifiers count as missing, and the identifier's
        // content is not checked against any list.
        if (string.IsNullOrWhiteSpace(specification.LicenseIdentifier))
        {
            yield return CreateViolation("API specification is missing a license.", specification.PublicId);
        }
    }
}
