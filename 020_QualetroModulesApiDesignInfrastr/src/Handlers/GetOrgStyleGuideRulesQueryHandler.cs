/*
 * Builds an organization's full style-guide rule list. It loads the org's stored config with its
 * rule overrides and splits them into severity and naming-convention lookups keyed by rule id.
 * Every registry rule is then mapped through the shared mapper, and the org's custom rules are
 * appended in creation order. Built-in rules therefore come first in the returned list, and custom
 * rules take only severity overrides.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideRules;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgStyleGuideRulesQueryHandler : IQueryHandler<GetOrgStyleGuideRulesQuery, IReadOnlyList<OrgStyleGuideRuleDto>>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public GetOrgStyleGuideRulesQueryHandler(ApiDesignDbContext dbContext, StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _registry = registry;
    }

    public async Task<IReadOnlyList<OrgStyleGuideRuleDto>> Handle(GetOrgStyleGuideRulesQuery request,
        CancellationToken cancellationToken)
    {
        // Empty lookups cover an organization with no config row, so every rule then reports its
        // default severity and convention.
        var overrides = new Dictionary<string, RuleSeverity>();
        var conventionOverrides = new Dictionary<string, NamingConvention>();
        var config = await _dbContext.OrgStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);
        if (config is not null)
        {
            // One override row may carry a severity, a convention, or both, and it lands only in
            // the lookup whose value it has; a rule id repeated among rows with that value makes
            // ToDictionary throw.
            overrides = config.RuleOverrides
                .Where(o => o.Severity.HasValue)
                .ToDictionary(o => o.RuleId, o => o.Severity!.Value);
            conventionOverrides = config.RuleOverrides
                .Where(o => o.NamingConvention.HasValue)
                .ToDictionary(o => o.RuleId, o => o.NamingConvention!.Value);
        }

        var builtIn = _registry.GetAllRules()
            .Select(r => OrgStyleGuideRuleMapping.ToDto(r, overrides, conventionOverrides))
            .ToList();

        // Custom rules are read without change tracking, oldest first, so their order in the
        // result is stable across calls.
        var custom = await _dbContext.OrgCustomStyleGuideRules
            .AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId)
            .OrderBy(r => r.CreatedAt)
            .ToListAsync(cancellationToken);
        foreach (var rule in custom)
        {
            // Custom rules share the severity lookup with built-in rules, keyed only by rule id.
            var hasOverride = overrides.TryGetValue(rule.RuleId, out var overriddenSeverity);
            var current = hasOverride ? overriddenSeverity : rule.Severity;
            // Custom rules get fixed applicable versions and no naming-convention data, and the
            // convention flag is always false.
            builtIn.Add(new OrgStyleGuideRuleDto(
                rule.RuleId,
                rule.Name,
                rule.Description ?? string.Empty,
                rule.Category.ToString().ToLowerInvariant(),
                rule.Severity.ToString().ToLowerInvariant(),
                current.ToString().ToLowerInvariant(),
                hasOverride,
                rule.Target.ToString().ToLowerInvariant(),
                new[] { "v3.0", "v3.1" },
                IsCustom: true,
                SupportedConventions: null,
                DefaultNamingConvention: null,
                EffectiveNamingConvention: null,
                IsConventionOverridden: false));
        }

        return builtIn;
    }
}

/// <summary>
/// Turns one registry rule plus the org's override lookups into the wire DTO, reporting both
/// default and effective values.
/// </summary>
internal static class OrgStyleGuideRuleMapping
{
    public static OrgStyleGuideRuleDto ToDto(
        IStyleGuideRule rule,
        Dictionary<string, RuleSeverity> overrides,
        Dictionary<string, NamingConvention>? conventionOverrides = null)
    {
        var hasOverride = overrides.TryGetValue(rule.Id, out var overriddenSeverity);
        // For example, with default Warning and an override of Error, default reads "warning",
        // current reads "error", and the overridden flag is true.
        var current = hasOverride ? overriddenSeverity : rule.DefaultSeverity;

        IReadOnlyList<string>? supported = null;
        string? defaultConv = null;
        string? currentConv = null;
        var hasConvOverride = false;
        // Only rules implementing ISupportsNamingConvention get convention fields; for all others,
        // the fields stay null and the flag stays false.
        if (rule is ISupportsNamingConvention naming)
        {
            supported = naming.SupportedConventions.Select(c => c.ToWire()).ToList();
            defaultConv = naming.DefaultConvention.ToWire();
            // With a null lookup the comparison sees null rather than true, so hasConvOverride
            // becomes false.
            hasConvOverride = conventionOverrides?.TryGetValue(rule.Id, out _) == true;
            // The null-forgiving index holds because hasConvOverride is true only when the lookup
            // exists and contains this rule id.
            currentConv = hasConvOverride ? conventionOverrides![rule.Id].ToWire() : defaultConv;
        }

        // Enum values are sent as their names lowercased with the invariant culture.
        return new OrgStyleGuideRuleDto(
            rule.Id,
            rule.Name,
            rule.Description,
            rule.Category.ToString().ToLowerInvariant(),
            rule.DefaultSeverity.ToString().ToLowerInvariant(),
            current.ToString().ToLowerInvariant(),
            hasOverride,
            rule.Target.ToString().ToLowerInvariant(),
            rule.ApplicableVersions,
            IsCustom: false,
            SupportedConventions: supported,
            DefaultNamingConvention: defaultConv,
            EffectiveNamingConvention: currentConv,
            IsConventionOverridden: hasConvOverride);
    }
}
