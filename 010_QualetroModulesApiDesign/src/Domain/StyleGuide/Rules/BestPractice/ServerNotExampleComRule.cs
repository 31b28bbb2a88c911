/*
 * Warns when the specification's server URL contains example.com anywhere in it. A missing or
 * blank URL yields nothing.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class ServerNotExampleComRule : SpecificationRule
{
    public override string Id => "server-not-example-com";
    public override string Name => "Server URL must not be example.com";
    public override string Description => "The server URL should be a real API endpoint, not a placeholder like example.com.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(ApiSpecification specification, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(specification.ServerUrl))
            yield break;

        if (specification.ServerUrl.Contains("example.com", StringComparison.OrdinalIgnoreCase))
        {
            yield return CreateViolation(
                $"Server URL '{specification.ServerUrl}' contains 'example.com'. Use a real server URL.",
                specification.PublicId);
        }
    }
}
