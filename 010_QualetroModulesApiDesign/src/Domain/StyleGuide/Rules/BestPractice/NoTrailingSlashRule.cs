/*
 * Warns when an endpoint path longer than one character ends in a slash.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class NoTrailingSlashRule : EndpointRule
{
    public override string Id => "no-trailing-slash";
    public override string Name => "Paths should not end with a trailing slash";
    public override string Description => "Paths should not have a trailing slash (e.g., '/users/' should be '/users').";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // The length test lets the root path '/' pass. '/users/' is flagged, and so is '//', since
        // its length is 2.
        if (endpoint.Path.Length > 1 && endpoint.Path.EndsWith('/'))
        {
            yield return CreateViolation(endpoint, "Path has a trailing slash. Remove it.");
        }
    }
}
