/*
 * Warns once for each endpoint it is given that has no description, handling one endpoint at a
 * time.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveOperationDescriptionRule : EndpointRule
{
    public override string Id => "must-have-operation-description";
    public override string Name => "Operations must have a description";
    public override string Description => "Each endpoint should have a description explaining its purpose and behavior.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // Whitespace-only text counts as missing, and a summary does not stand in for a
        // description.
        if (string.IsNullOrWhiteSpace(endpoint.Description))
        {
            yield return CreateViolation(endpoint, "Endpoint is missing a description.");
        }
    }
}
