/*
 * Flags an endpoint that declares no response with a status from 200 through 399, yielding one
 * warning.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Each operation must define at least one success response (2xx or 3xx).
/// </summary>
public class OperationMustHaveSuccessResponseRule : EndpointRule
{
    public override string Id => "operation-must-have-success-response";
    public override string Name => "Operations must have a success response";
    public override string Description =>
        "Each operation must define at least one success response (2xx or 3xx status code).";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(
        Endpoint endpoint, ValidationContext context)
    {
        // Redirects count as success here: an endpoint with only a 302 passes, while one with only
        // 4xx/5xx responses, or with none, fails.
        var hasSuccess = endpoint.Responses.Any(r => r.StatusCode >= 200 && r.StatusCode < 400);

        if (!hasSuccess)
        {
            yield return CreateViolation(endpoint,
                "Operation must define at least one success response (2xx or 3xx).");
        }
    }
}
