/*
 * Warns about each endpoint whose operation ID contains any character other than an ASCII letter,
 * digit, dot, hyphen or underscore. Endpoints without an operation ID are skipped.
 */
using System.Text.RegularExpressions;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public partial class OperationIdValidInUrlRule : EndpointRule
{
    public override string Id => "operation-id-valid-in-url";
    public override string Name => "Operation IDs must be valid in URLs";
    public override string Description => "Operation IDs must contain only alphanumeric characters, dots, hyphens, and underscores to be safely used in URLs.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(Entities.Endpoint endpoint, ValidationContext context)
    {
        // A missing operation ID has nothing to check, so it yields no violation here.
        if (string.IsNullOrEmpty(endpoint.OperationId))
            yield break;

        if (!UrlSafeRegex().IsMatch(endpoint.OperationId))
        {
            yield return CreateViolation(endpoint,
                $"Operation ID '{endpoint.OperationId}' contains characters that are not URL-safe. Use only alphanumeric characters, dots, hyphens, and underscores.");
        }
    }

    /// <summary>
    /// The anchors make the whole ID match, not just part of it. "users.get-v2" passes, but "get
    /// user" fails on the space, and "café" fails because the letter class is ASCII only.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9._-]+$")]
    private static partial Regex UrlSafeRegex();
}
