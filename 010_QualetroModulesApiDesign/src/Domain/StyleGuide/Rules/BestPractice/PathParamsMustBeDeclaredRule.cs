/*
 * Reports an error for each {name} placeholder in an endpoint path that has no matching parameter
 * declared in the path location. Names are compared case-insensitively.
 */
using System.Text.RegularExpressions;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public partial class PathParamsMustBeDeclaredRule : EndpointRule
{
    public override string Id => "path-params-must-be-declared";
    public override string Name => "Path parameters must be declared";
    public override string Description => "Each {parameter} in the path must have a corresponding parameter definition with 'in: path'.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateEndpoint(Entities.Endpoint endpoint, ValidationContext context)
    {
        var pathParamMatches = PathParamRegex().Matches(endpoint.Path);
        // Only path-location parameters count. A query parameter named id doesn't satisfy {id} in
        // the path.
        var declaredPathParams = endpoint.Parameters
            .Where(p => p.In == ParameterLocation.Path)
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: "/users/{userId}/posts/{postId}" with only userId declared gives one violation,
        // for postId. A placeholder that appears twice is reported twice.
        foreach (Match match in pathParamMatches)
        {
            var paramName = match.Groups[1].Value;
            if (!declaredPathParams.Contains(paramName))
            {
                // The tripled braces print the name wrapped in literal braces, such as "{postId}".
                yield return CreateViolation(endpoint,
                    $"Path parameter '{{{paramName}}}' is used in the path but not declared as a parameter.");
            }
        }
    }

    /// <summary>
    /// \w+ covers letters, digits and underscore, so a placeholder like {user-id} doesn't match and
    /// is never checked.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex PathParamRegex();
}
