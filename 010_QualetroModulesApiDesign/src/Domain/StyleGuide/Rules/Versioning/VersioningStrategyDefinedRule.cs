/*
 * Suggests configuring a versioning strategy. The rule yields a single violation, default severity
 * Info, when the specification has none, and nothing otherwise.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Versioning;

public class VersioningStrategyDefinedRule : SpecificationRule
{
    public override string Id => "versioning-strategy-defined";
    public override string Name => "Versioning strategy should be configured";
    public override string Description => "API specifications should have a versioning strategy configured to enable consistent version management.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateSpecification(
        Entities.ApiSpecification specification,
        ValidationContext context)
    {
        // Only a null strategy counts, so any configured strategy, whatever its type, passes, and
        // each call emits at most one violation.
        if (specification.VersioningStrategy is null)
        {
            yield return CreateViolation(
                "Consider configuring a versioning strategy for this API specification.");
        }
    }
}
