/*
 * Lists the built-in matching rules with each rule's enabled state for one organization,
 * optionally filtered by category. It first loads the organization's defaults record, creating and
 * saving one on first use. It then loads that record's rule overrides and matches them to the
 * static rule list by condition type, data type and condition details. A matching override
 * supplies the enabled flag; otherwise the rule's own default applies. The result reports the
 * number of listed rules and how many of them carry an override.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetOrgBuiltInRules;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetOrgBuiltInRulesQueryHandler(MockServerDbContext dbContext)
    : IQueryHandler<GetOrgBuiltInRulesQuery, OrgBuiltInRuleListDto>
{
    public async Task<OrgBuiltInRuleListDto> Handle(GetOrgBuiltInRulesQuery request, CancellationToken cancellationToken)
    {
        var defaults = await dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);
        if (defaults is null)
        {
            defaults = Domain.Entities.OrgMockServerDefaults.CreateDefault(request.OrganizationId);
            dbContext.OrgMockServerDefaults.Add(defaults);
            // If the save fails, for instance because another request inserted this organization's
            // row first, the unsaved entity is detached and the stored row is read instead;
            // FirstAsync throws if no row exists.
            try { await dbContext.SaveChangesAsync(cancellationToken); }
            catch (DbUpdateException) { dbContext.Entry(defaults).State = EntityState.Detached; defaults = await dbContext.OrgMockServerDefaults.FirstAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken); }
        }

        var overrides = await dbContext.OrgBuiltInRuleOverrides
            .AsNoTracking()
            .Where(o => o.OrgDefaultsId == defaults.Id)
            .ToListAsync(cancellationToken);

        // ToDictionary throws if two overrides share the same key triple.
        var overrideMap = overrides.ToDictionary(o => (o.ConditionType, o.DataType, o.ConditionDetails));
        var allRules = BuiltInMatchingRules.GetAll();

        var items = new List<OrgBuiltInRuleDto>();
        var overriddenCount = 0;

        foreach (var rule in allRules)
        {
            // The overridden count is taken after this filter, so it covers only rules in the
            // requested category.
            if (request.Category.HasValue && rule.Category != request.Category.Value)
                continue;

            var hasOverride = overrideMap.TryGetValue((rule.ConditionType, rule.DataType, rule.ConditionDetails), out var ovr);
            var isEnabled = hasOverride ? ovr!.IsEnabled : rule.IsEnabled;
            if (hasOverride) overriddenCount++;

            items.Add(new OrgBuiltInRuleDto(
                BuiltInRuleKeyHelper.GenerateKey(rule.ConditionType, rule.DataType, rule.ConditionDetails),
                rule.DataType,
                rule.ConditionType,
                rule.ConditionDetails,
                rule.CaseSensitive,
                rule.FakerType,
                rule.Category,
                rule.Remark,
                rule.SortOrder,
                isEnabled,
                hasOverride));
        }

        return new OrgBuiltInRuleListDto(items, items.Count, overriddenCount);
    }
}
