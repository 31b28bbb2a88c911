/*
 * Yields one error when an endpoint's path text contains a question mark.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Paths must not include query strings. Query parameters should be defined separately.
/// </summary>
public class PathNotIncludeQueryRule : EndpointRule
{
    public override string Id => "path-not-include-query";
    public override string Name => "Paths must not include query strings";
    public override string Description =>
        "API paths must not contain query string parameters. Use parameter definitions instead.";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateEndpoint(
        Endpoint endpoint, ValidationContext context)
    {
        // A '?' anywhere counts; e.g. /pets?limit=10 fails, while /pets with a separate limit
        // parameter passes.
        if (endpoint.Path.Contains('?'))
        {
            yield return CreateViolation(endpoint,
                "Path must not contain a query string. Define query parameters separately.");
        }
    }
}
