/*
 * Flags an endpoint whose responses contain no status code from 400 through 499, yielding at most
 * one warning-level violation per endpoint in the security category.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

/// <summary>
/// An endpoint must define at least one 4xx error response.
/// </summary>
public class MustDefineErrorResponsesRule : EndpointRule
{
    public override string Id => "must-define-error-responses";
    public override string Name => "Endpoints must define error responses";

    public override string Description =>
        "Each endpoint should define at least a 4xx response (e.g., 400, 401, 404) to document error behavior.";

    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(
        Endpoint endpoint, ValidationContext context)
    {
        // Only the range 400–499 counts: an endpoint with just 500 responses, or with no responses
        // at all, still yields the violation, because Any over an empty list is false.
        var hasError = endpoint.Responses.Any(r =>
            r.StatusCode >= 400 && r.StatusCode < 500);

        if (!hasError)
        {
            yield return CreateViolation(endpoint,
                "Endpoint does not define any client error responses (4xx).");
        }
    }
}
