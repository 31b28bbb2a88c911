/*
 * Flags header parameters whose name fails the Train-Case check. Parameters outside headers are
 * skipped, and so is a fixed set of well-known HTTP headers, which are exempt whatever their
 * casing.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class HeaderMustBeTrainCaseRule : ParameterRule
{
    public override string Id => "header-must-be-train-case";
    public override string Name => "Custom headers must use Train-Case";
    public override string Description => "Custom header parameter names should use Train-Case (e.g., 'X-Request-Id').";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    /// <summary>
    /// Matched without regard to case, so "content-type" is exempt just like "Content-Type".
    /// </summary>
    private static readonly HashSet<string> StandardHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Accept", "Authorization", "Content-Type", "Content-Length",
        "Cache-Control", "If-None-Match", "If-Modified-Since", "User-Agent", "Host", "Cookie",
        "Set-Cookie", "ETag", "Location", "WWW-Authenticate"
    };

    protected override IEnumerable<Violation> ValidateParameter(EndpointParameter parameter, Endpoint endpoint, ValidationContext context)
    {
        if (parameter.In != ParameterLocation.Header) yield break;
        if (StandardHeaders.Contains(parameter.Name)) yield break;

        // Each offending header yields exactly one violation, tied to both the parameter and its
        // endpoint.
        if (!parameter.Name.IsTrainCase())
        {
            yield return CreateViolation(parameter, endpoint, $"Header '{parameter.Name}' should be Train-Case (e.g., 'X-Request-Id').");
        }
    }
}
