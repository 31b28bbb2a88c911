/*
 * Checks that, under URL-path versioning, the specification's server URL carries a version
 * segment. It yields at most one violation, default severity Error.
 */
using System.Text.RegularExpressions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Versioning;

public class VersioningUrlConsistencyRule : SpecificationRule
{
    /// <summary>
    /// Matches a slash, a 'v' in either case and one digit anywhere in the URL, so '/v1', '/V2/'
    /// and '/v10beta' pass while '/version' or a bare '/1' do not.
    /// </summary>
    private static readonly Regex VersionPrefixPattern = new(@"/v\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public override string Id => "versioning-url-consistency";
    public override string Name => "Server URL must match URL-path versioning pattern";
    public override string Description => "When using URL-path versioning, server URLs should include a version prefix (e.g., /v1).";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateSpecification(
        Entities.ApiSpecification specification,
        ValidationContext context)
    {
        // A null strategy or any other strategy type ends the check with no violations.
        if (specification.VersioningStrategy?.StrategyType != VersioningStrategyType.UrlPath)
            yield break;

        // A missing or blank server URL is not reported.
        if (string.IsNullOrWhiteSpace(specification.ServerUrl))
            yield break;

        if (!VersionPrefixPattern.IsMatch(specification.ServerUrl))
        {
            yield return CreateViolation(
                $"Server URL does not include a version prefix matching the URL-path versioning pattern.");
        }
    }
}
