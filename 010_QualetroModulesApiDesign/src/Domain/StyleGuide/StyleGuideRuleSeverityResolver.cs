/*
 * Resolves which severity and naming convention apply to each style-guide rule by layering project
 * overrides over organisation overrides. The two Build methods precompute maps keyed by rule id,
 * shaped like ValidationContext's override maps, that hold only rules that have an override.
 * GetEffectiveSeverity resolves one rule on demand and falls back to the built-in default.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public static class StyleGuideRuleSeverityResolver
{
    public static Dictionary<string, RuleSeverity> BuildEffectiveOverrides(
        IEnumerable<IStyleGuideRule> rules,
        OrgStyleGuideConfig? orgConfig,
        ProjectStyleGuideConfig? projectConfig)
    {
        // Entries with a null Severity are dropped, so an entry that only sets a naming convention
        // masks nothing; a null config yields an empty map, and ToDictionary throws if one config
        // gives the same rule id two severities.
        var orgOverrides = orgConfig?.RuleOverrides
            .Where(o => o.Severity is not null)
            .ToDictionary(o => o.RuleId, o => o.Severity!.Value)
            ?? [];

        var projectOverrides = projectConfig?.RuleOverrides
            .Where(o => o.Severity is not null)
            .ToDictionary(o => o.RuleId, o => o.Severity!.Value)
            ?? [];

        var result = new Dictionary<string, RuleSeverity>();

        foreach (var rule in rules)
        {
            // Project wins over organisation, and rules with neither are left out so callers use
            // the rule's own default; e.g. org A=Warning, project A=Error and B=Info gives
            // A=Error, plus B=Info only if B is among the given rules.
            if (projectOverrides.TryGetValue(rule.Id, out var projectSeverity))
                result[rule.Id] = projectSeverity;
            else if (orgOverrides.TryGetValue(rule.Id, out var orgSeverity))
                result[rule.Id] = orgSeverity;
        }

        return result;
    }

    public static Dictionary<string, NamingConvention> BuildEffectiveNamingConventions(
        IEnumerable<IStyleGuideRule> rules,
        OrgStyleGuideConfig? orgConfig,
        ProjectStyleGuideConfig? projectConfig)
    {
        var orgConventions = orgConfig?.RuleOverrides
            .Where(o => o.NamingConvention is not null)
            .ToDictionary(o => o.RuleId, o => o.NamingConvention!.Value)
            ?? [];

        var projectConventions = projectConfig?.RuleOverrides
            .Where(o => o.NamingConvention is not null)
            .ToDictionary(o => o.RuleId, o => o.NamingConvention!.Value)
            ?? [];

        var result = new Dictionary<string, NamingConvention>();

        foreach (var rule in rules)
        {
            // Conventions are kept only for rules implementing ISupportsNamingConvention, so
            // overrides aimed at other rules are ignored.
            if (rule is not ISupportsNamingConvention)
                continue;

            if (projectConventions.TryGetValue(rule.Id, out var projectConvention))
                result[rule.Id] = projectConvention;
            else if (orgConventions.TryGetValue(rule.Id, out var orgConvention))
                result[rule.Id] = orgConvention;
        }

        return result;
    }

    public static RuleSeverity GetEffectiveSeverity(
        string ruleId,
        RuleSeverity builtInDefault,
        OrgStyleGuideConfig? orgConfig,
        ProjectStyleGuideConfig? projectConfig)
    {
        // Takes the first entry with a matching id, so duplicates don't throw; if that first
        // project entry has no severity, resolution falls to the org config, not to later project
        // entries.
        var projectOverride = projectConfig?.RuleOverrides.FirstOrDefault(r => r.RuleId == ruleId)?.Severity;
        if (projectOverride.HasValue) return projectOverride.Value;

        var orgOverride = orgConfig?.RuleOverrides.FirstOrDefault(r => r.RuleId == ruleId)?.Severity;
        if (orgOverride.HasValue) return orgOverride.Value;

        return builtInDefault;
    }
}
