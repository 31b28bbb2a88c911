/*
 * Flags an endpoint that references no security scheme, yielding at most one info-level violation
 * for it.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class MustHaveAuthOnEndpointsRule : EndpointRule
{
    public override string Id => "must-have-auth-on-endpoints";
    public override string Name => "Endpoints should have security requirements";
    public override string Description => "Each endpoint should reference at least one security scheme to enforce authentication.";
    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // When the specification defines no security scheme components at all, nothing is
        // reported, so a spec without components never reports missing auth.
        if (context.SecuritySchemeComponents.Count == 0) yield break;
        if (endpoint.SecuritySchemes.Count == 0)
            yield return CreateViolation(endpoint, "Endpoint does not reference any security scheme.");
    }
}
