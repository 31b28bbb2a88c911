/*
 * Raises an Error-level violation when an endpoint path contains two consecutive slashes anywhere.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class NoEmptyPathSegmentsRule : EndpointRule
{
    public override string Id => "no-empty-path-segments";
    public override string Name => "Paths must not have empty segments";
    public override string Description => "Paths must not contain double slashes or empty segments (e.g., '/users//profile').";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // For example, '/users//profile' and '//users' are flagged, while '/users/' with a single
        // trailing slash passes this check.
        if (endpoint.Path.Contains("//"))
        {
            yield return CreateViolation(endpoint, "Path contains empty segments (double slashes).");
        }
    }
}
