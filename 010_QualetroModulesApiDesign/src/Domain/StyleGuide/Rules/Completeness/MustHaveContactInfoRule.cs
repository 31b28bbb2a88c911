/*
 * Yields one Info-level violation, located by the specification's public id, when the
 * specification has no contact email.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveContactInfoRule : SpecificationRule
{
    public override string Id => "must-have-contact-info";
    public override string Name => "API must have contact information";
    public override string Description => "The API specification should include a contact email for consumers to reach out.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateSpecification(
        ApiSpecification specification,
        ValidationContext context)
    {
        // Only the email is checked: null, empty or whitespace-only all count as missing, and no
        // other contact details are consulted.
        if (string.IsNullOrWhiteSpace(specification.ContactEmail))
        {
            yield return CreateViolation("API specification is missing contact information.", specification.PublicId);
        }
    }
}
