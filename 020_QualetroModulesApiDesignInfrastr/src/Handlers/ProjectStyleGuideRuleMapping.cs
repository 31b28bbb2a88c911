using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Shared helper that turns one registry rule + the two (optional) override
/// rows that apply around it into the project-facing DTO. Severity
/// precedence is project override → org override → rule default; the same
/// rule applies for <c>targets</c> and <c>namingConvention</c>.
/// </summary>
/// <remarks>
/// Lifted out of <c>GetProjectStyleGuideQueryHandler</c> so the same logic
/// can be reused by <c>GetEffectiveStyleGuideQueryHandler</c> without
/// duplicating the precedence rules. <c>isCustomized</c> is true whenever
/// the project-level severity row exists — touching the naming convention
/// also counts, even when the customer happens to set it to the rule's
/// default value (signals an explicit choice was made).
/// </remarks>
internal static class ProjectStyleGuideRuleMapping
{
    public static ProjectStyleGuideRuleDto ToDto(
        IStyleGuideRule rule,
        OrgStyleGuideConfig? orgConfig,
        ProjectStyleGuideConfig? projectConfig)
    {
        // With no project config the result is null. If several overrides share the rule id, only
        // the first one counts.
        var projectSeverity = projectConfig?.RuleOverrides
            .FirstOrDefault(o => o.RuleId == rule.Id)?.Severity;
        var orgSeverity = orgConfig?.RuleOverrides
            .FirstOrDefault(o => o.RuleId == rule.Id)?.Severity;
        // Precedence is project, then org, then rule default, and it is checked per field. A
        // project row whose Severity is null still falls through to the org value. For example,
        // project null, org Error and default Warning give Error.
        var effectiveSeverity = projectSeverity ?? orgSeverity ?? rule.DefaultSeverity;

        string[]? supportedNamingConventions = null;
        string? defaultNamingConvention = null;
        string? projectNamingConvention = null;
        string? orgNamingConvention = null;
        string? effectiveNamingConvention = null;
        // Only rules implementing ISupportsNamingConvention get convention data. For all other
        // rules, these five DTO fields stay null.
        if (rule is ISupportsNamingConvention ruleConventions)
        {
            var projectConvention = projectConfig?.RuleOverrides
                .FirstOrDefault(o => o.RuleId == rule.Id)?.NamingConvention;
            var orgConvention = orgConfig?.RuleOverrides
                .FirstOrDefault(o => o.RuleId == rule.Id)?.NamingConvention;
            // The same fallback applies here, so an override row may set severity and leave the
            // convention inheriting from org or the default.
            var effectiveConvention = projectConvention ?? orgConvention ?? ruleConventions.DefaultConvention;

            supportedNamingConventions = ruleConventions.SupportedConventions
                .Select(c => c.ToWire())
                .ToArray();
            defaultNamingConvention = ruleConventions.DefaultConvention.ToWire();
            // These stay null when that level sets no convention, so clients can tell "inherited"
            // apart from "explicitly chosen".
            projectNamingConvention = projectConvention?.ToWire();
            orgNamingConvention = orgConvention?.ToWire();
            effectiveNamingConvention = effectiveConvention.ToWire();
        }

        // Enum values are sent as lowercase names. IsInherited depends only on the project-level
        // severity.
        return new ProjectStyleGuideRuleDto(
            RuleId: rule.Id,
            Name: rule.Name,
            Description: rule.Description,
            Category: rule.Category.ToString().ToLowerInvariant(),
            DefaultSeverity: rule.DefaultSeverity.ToString().ToLowerInvariant(),
            EffectiveSeverity: effectiveSeverity.ToString().ToLowerInvariant(),
            ProjectOverride: projectSeverity?.ToString().ToLowerInvariant(),
            OrgOverride: orgSeverity?.ToString().ToLowerInvariant(),
            IsInherited: projectSeverity is null,
            Target: rule.Target.ToString().ToLowerInvariant(),
            ApplicableVersions: rule.ApplicableVersions,
            SupportedConventions: supportedNamingConventions,
            DefaultNamingConvention: defaultNamingConvention,
            ProjectNamingConvention: projectNamingConvention,
            OrgNamingConvention: orgNamingConvention,
            EffectiveNamingConvention: effectiveNamingConvention);
    }
}
