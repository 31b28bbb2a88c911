/*
 * Raises an Info-level violation for every endpoint response without a description, citing its
 * status code.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveResponseDescriptionRule : ResponseRule
{
    public override string Id => "must-have-response-description";
    public override string Name => "Responses must have a description";
    public override string Description => "Each response should have a description explaining what it represents.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateResponse(
        EndpointResponse response,
        Endpoint endpoint,
        ValidationContext context)
    {
        // Whitespace-only text counts as missing. Each response is judged on its own, so an
        // endpoint with three undescribed responses yields three violations.
        if (string.IsNullOrWhiteSpace(response.Description))
        {
            yield return CreateViolation(response, endpoint, $"Response {response.StatusCode} is missing a description.");
        }
    }
}
