/*
 * Warns about deprecated spec versions that lack a sunset date. It walks the context's version
 * list and yields one violation, default severity Warning, per offending version.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Versioning;

public class VersioningSunsetPolicyRule : SpecificationRule
{
    public override string Id => "versioning-sunset-policy";
    public override string Name => "Deprecated versions should have a sunset date";
    public override string Description => "Deprecated API versions should define a sunset date to inform consumers when the version will be removed.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(
        Entities.ApiSpecification specification,
        ValidationContext context)
    {
        foreach (var version in context.SpecVersions)
        {
            // Both conditions must hold: a deprecated version with a sunset date passes, and a
            // published one without a date is ignored; e.g. 1.0 deprecated without a date plus 1.1
            // deprecated with one yields one violation naming 1.0.
            if (version.Status == VersionStatus.Deprecated && version.SunsetAt is null)
            {
                yield return CreateViolation(
                    $"Deprecated version {version.VersionNumber} has no sunset date. " +
                    $"Consider setting a sunset date to inform API consumers.");
            }
        }
    }
}
