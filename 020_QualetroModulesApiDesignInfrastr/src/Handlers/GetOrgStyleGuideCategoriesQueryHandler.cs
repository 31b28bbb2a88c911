/*
 * Builds the organization's view of every registry style-guide rule, grouped by category. The
 * org's config and its rule overrides are read without tracking and split into a per-rule severity
 * map and a naming-convention map. Each registry rule is then mapped through
 * OrgStyleGuideRuleMapping.ToDto with both maps. When the org has no config, both maps are empty.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideCategories;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgStyleGuideCategoriesQueryHandler : IQueryHandler<GetOrgStyleGuideCategoriesQuery, IReadOnlyList<StyleGuideCategoryDto>>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public GetOrgStyleGuideCategoriesQueryHandler(
        ApiDesignDbContext dbContext,
        StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _registry = registry;
    }

    public async Task<IReadOnlyList<StyleGuideCategoryDto>> Handle(GetOrgStyleGuideCategoriesQuery request, CancellationToken cancellationToken)
    {
        var config = await _dbContext.OrgStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        // Only overrides with a severity set enter this map, and a repeated RuleId among them
        // makes ToDictionary throw. With no config, the ?? fallback yields an empty map, so rules
        // keep their registry defaults.
        var overrides = config?.RuleOverrides
            .Where(o => o.Severity.HasValue)
            .ToDictionary(o => o.RuleId, o => o.Severity!.Value)
            ?? new Dictionary<string, RuleSeverity>();

        // This map is built separately because an override may carry a severity, a naming
        // convention, or both.
        var conventionOverrides = config?.RuleOverrides
            .Where(o => o.NamingConvention.HasValue)
            .ToDictionary(o => o.RuleId, o => o.NamingConvention!.Value)
            ?? new Dictionary<string, NamingConvention>();

        var categories = _registry.GetAllRules()
            .GroupBy(r => r.Category)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var rules = g.Select(r => OrgStyleGuideRuleMapping.ToDto(r, overrides, conventionOverrides)).ToList();
                // Counts rules whose effective severity is not "off". For example, a category of 5
                // rules with 2 mapped to off gives ruleCount 3 and total 5.
                var ruleCount = rules.Count(r => r.EffectiveSeverity != "off");
                return new StyleGuideCategoryDto(g.Key.ToString().ToLowerInvariant(), rules, ruleCount, rules.Count);
            })
            .ToList();

        return categories;
    }
}
