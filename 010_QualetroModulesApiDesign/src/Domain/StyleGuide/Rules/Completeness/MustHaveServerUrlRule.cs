/*
 * Warns once, located by the specification's public id, when the specification has no server URL.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveServerUrlRule : SpecificationRule
{
    public override string Id => "must-have-server-url";
    public override string Name => "API must have a server URL";
    public override string Description => "The API specification should define at least one server URL.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(
        ApiSpecification specification,
        ValidationContext context)
    {
        // Only presence is tested: any non-blank string passes, whether or not it forms a valid
        // URL.
        if (string.IsNullOrWhiteSpace(specification.ServerUrl))
        {
            yield return CreateViolation("API specification is missing a server URL.", specification.PublicId);
        }
    }
}
