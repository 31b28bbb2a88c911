/*
 * Walks the security scheme components held by the validation context. It reports one violation,
 * tied to the specification, for each API-key scheme whose key is placed in the query string.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class NoApiKeyInQueryParamRule : SpecificationRule
{
    public override string Id => "no-api-key-in-query-param";
    public override string Name => "API keys should not be in query parameters";
    public override string Description => "API key security schemes should use header or cookie location, not query parameters (which appear in server logs and browser history).";
    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(ApiSpecification specification, ValidationContext context)
    {
        // The specification argument supplies only the public id for the violation; the schemes
        // themselves come from the context.
        foreach (var component in context.SecuritySchemeComponents)
        {
            // Both conditions must hold, so a query location on a scheme of another type is not
            // reported.
            if (component.Type == SecuritySchemeType.ApiKey
                && component.ApiKeyLocation == ParameterLocation.Query)
            {
                yield return CreateViolation(
                    $"Security scheme '{component.Name}' uses API key in query parameter. Use header or cookie instead.",
                    specification.PublicId);
            }
        }
    }
}
