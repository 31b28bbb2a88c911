/*
 * Flags an endpoint whose responses include no status code of 400 or above, as one Info-level
 * best-practice violation per endpoint.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class MustHaveDefaultResponseRule : EndpointRule
{
    public override string Id => "must-have-default-response";
    public override string Name => "Endpoints should define error responses";

    public override string Description =>
        "Each endpoint should define at least one error response (4xx or 5xx) or a default response.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // Any response with code 400 or higher satisfies the check, so an endpoint with only 200
        // and 201 responses, or with no responses at all, yields the violation.
        var hasErrorResponse = endpoint.Responses.Any(r => r.StatusCode >= 400);
        if (!hasErrorResponse)
        {
            yield return CreateViolation(endpoint, "Endpoint does not define any error responses (4xx/5xx).");
        }
    }
}
