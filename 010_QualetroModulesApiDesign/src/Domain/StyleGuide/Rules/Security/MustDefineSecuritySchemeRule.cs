/*
 * Checks the whole specification once and yields a single warning when the validation context
 * holds no security scheme components; beyond its public id, which tags the violation, the
 * specification object itself is not inspected.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

/// <summary>
/// The API specification must define at least one security scheme.
/// </summary>
public class MustDefineSecuritySchemeRule : SpecificationRule
{
    public override string Id => "must-define-security-scheme";
    public override string Name => "API must define a security scheme";

    public override string Description =>
        "The API specification should define at least one security scheme (e.g., Bearer token, API key, OAuth2).";

    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(
        ApiSpecification specification, ValidationContext context)
    {
        // The count comes from the context rather than the specification, so the result depends on
        // what the caller loaded into SecuritySchemeComponents.
        if (context.SecuritySchemeComponents.Count == 0)
        {
            yield return CreateViolation("API specification does not define any security schemes.", specification.PublicId);
        }
    }
}
