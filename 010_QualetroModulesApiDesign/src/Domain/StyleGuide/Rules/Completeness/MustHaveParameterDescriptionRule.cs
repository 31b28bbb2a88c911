/*
 * Raises an Info-level violation for each endpoint parameter that lacks a description, naming the
 * parameter in the message.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveParameterDescriptionRule : ParameterRule
{
    public override string Id => "must-have-parameter-description";
    public override string Name => "Parameters should have descriptions";
    public override string Description => "Each parameter should have a description explaining its purpose and expected values.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateParameter(
        EndpointParameter parameter,
        Endpoint endpoint,
        ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(parameter.Description))
        {
            // The violation is tied to both the parameter and its endpoint, so parameters sharing
            // a name on different endpoints are reported separately.
            yield return CreateViolation(parameter, endpoint, $"Parameter '{parameter.Name}' is missing a description.");
        }
    }
}
