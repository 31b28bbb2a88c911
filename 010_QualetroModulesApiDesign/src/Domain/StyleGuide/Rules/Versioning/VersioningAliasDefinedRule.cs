/*
 * Flags every published spec version that has no alias. It reads the versions from the validation
 * context rather than from the specification argument, and yields one violation per offending
 * version, with default severity Info.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Versioning;

public class VersioningAliasDefinedRule : SpecificationRule
{
    public override string Id => "versioning-alias-defined";
    public override string Name => "Published versions should have aliases";
    public override string Description => "Published API versions should have human-readable aliases (e.g., 'v1') for easier consumer adoption.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateSpecification(
        Entities.ApiSpecification specification,
        ValidationContext context)
    {
        foreach (var version in context.SpecVersions)
        {
            // A whitespace-only alias counts as missing, and any other status is skipped; e.g.
            // published 2.0 with alias " " yields one violation, deprecated 1.0 without an alias
            // yields none.
            if (version.Status == VersionStatus.Published && string.IsNullOrWhiteSpace(version.Alias))
            {
                yield return CreateViolation(
                    $"Published version {version.VersionNumber} has no alias. " +
                    $"Consider adding version aliases (e.g., 'v1') for easier consumer adoption.");
            }
        }
    }
}
