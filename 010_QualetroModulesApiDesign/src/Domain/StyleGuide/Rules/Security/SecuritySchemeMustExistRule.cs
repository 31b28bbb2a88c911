/*
 * Checks that each security scheme an endpoint references has a matching component id among the
 * components in the validation context. It reports an error for every reference that has no match.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class SecuritySchemeMustExistRule : EndpointRule
{
    public override string Id => "security-scheme-must-exist";
    public override string Name => "Security scheme references must exist";
    public override string Description => "Endpoint security requirements must reference security scheme components that are defined in the specification.";
    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        if (endpoint.SecuritySchemes.Count == 0) yield break;

        // The known ids are collected into a set once per endpoint, so each reference lookup is a
        // constant-time check.
        var knownSchemeIds = context.SecuritySchemeComponents.Select(s => s.Id).ToHashSet();
        foreach (var securityScheme in endpoint.SecuritySchemes)
        {
            if (!knownSchemeIds.Contains(securityScheme.SecuritySchemeComponentId))
            {
                // Two dangling references on one endpoint give two identical messages.
                yield return CreateViolation(endpoint, "Endpoint references a security scheme that does not exist in the specification.");
            }
        }
    }
}
