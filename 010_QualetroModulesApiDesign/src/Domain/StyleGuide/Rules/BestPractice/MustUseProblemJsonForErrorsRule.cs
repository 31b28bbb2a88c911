/*
 * Checks each response on its own and flags any with status 400 or above whose content type is not
 * application/problem+json.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class MustUseProblemJsonForErrorsRule : ResponseRule
{
    public override string Id => "must-use-problem-json-for-errors";
    public override string Name => "Error responses should use application/problem+json";
    public override string Description => "4xx and 5xx responses should use the RFC 7807 Problem Details format (application/problem+json).";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateResponse(
        EndpointResponse response,
        Endpoint endpoint,
        ValidationContext context)
    {
        if (response.StatusCode < 400)
            yield break;

        // The comparison ignores case but needs the whole string to match, so
        // 'application/problem+json; charset=utf-8' or a null content type still yields a
        // violation. One violation is raised per offending status code.
        if (!string.Equals(response.ContentType, "application/problem+json", StringComparison.OrdinalIgnoreCase))
        {
            yield return CreateViolation(
                response,
                endpoint,
                $"Error response {response.StatusCode} should use 'application/problem+json' content type.");
        }
    }
}
