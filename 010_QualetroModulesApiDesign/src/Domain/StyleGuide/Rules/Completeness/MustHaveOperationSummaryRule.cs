/*
 * Warns once for each endpoint whose summary is null, empty or whitespace-only.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveOperationSummaryRule : EndpointRule
{
    public override string Id => "must-have-operation-summary";
    public override string Name => "Operations must have a summary";
    public override string Description => "Each endpoint should have a brief summary.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // Only presence is tested: a description does not stand in for a summary, and the
        // summary's length is not checked.
        if (string.IsNullOrWhiteSpace(endpoint.Summary))
        {
            yield return CreateViolation(endpoint, "Endpoint is missing a summary.");
        }
    }
}
