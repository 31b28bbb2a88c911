/*
 * Finds every brace-wrapped path parameter in an endpoint path with a generated regex and reports
 * one violation for each parameter name that fails the camelCase check.
 */
using System.Text.RegularExpressions;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public partial class PathParamMustBeCamelCaseRule : EndpointRule
{
    public override string Id => "path-param-must-be-camel-case";
    public override string Name => "Path parameters must use camelCase";
    public override string Description => "Path parameter names (e.g., {userId}) should use camelCase naming convention.";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    /// <summary>
    /// Captures the word characters between braces, so "/users/{user_id}" yields "user_id" in group
    /// 1.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex PathParamRegex();

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        var matches = PathParamRegex().Matches(endpoint.Path);
        foreach (Match match in matches)
        {
            var paramName = match.Groups[1].Value;
            if (!paramName.IsCamelCase())
            {
                // The tripled braces in the interpolated string print literal braces around the
                // name, giving e.g. '{user_id}'.
                yield return CreateViolation(endpoint, $"Path parameter '{{{paramName}}}' should be camelCase.");
            }
        }
    }
}
