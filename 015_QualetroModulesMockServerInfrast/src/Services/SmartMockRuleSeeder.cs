/*
 * Creates one built-in matching rule entity for each entry from BuiltInMatchingRules.GetAll() for
 * a given mock server and adds it to the DbContext. Neither method saves, so the rows are written
 * only when the caller saves changes. The async variant first loads the organization's defaults
 * and its built-in rule overrides and uses them to replace each rule's default enabled flag. The
 * sync variant uses only the defaults.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Seeds the built-in smart matching rules for a MockServer.
/// </summary>
public class SmartMockRuleSeeder : ISmartMockRuleSeeder
{
    private readonly MockServerDbContext _dbContext;

    public SmartMockRuleSeeder(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Nothing here checks for existing rows, so calling this twice for the same server adds a
    /// second full set of built-in rules.
    /// </summary>
    public void SeedBuiltInRules(long mockServerId, long creatorUserId)
    {
        var builtInRules = BuiltInMatchingRules.GetAll();

        foreach (var ruleModel in builtInRules)
        {
            var entity = SmartMockMatchingRuleEntity.Create(
                mockServerId: mockServerId,
                dataType: ruleModel.DataType,
                conditionType: ruleModel.ConditionType,
                conditionDetails: ruleModel.ConditionDetails,
                caseSensitive: ruleModel.CaseSensitive,
                fakerType: ruleModel.FakerType,
                category: ruleModel.Category,
                remark: ruleModel.Remark,
                isBuiltIn: true,
                isEnabled: ruleModel.IsEnabled,
                sortOrder: ruleModel.SortOrder);

            entity.SetCreated(creatorUserId);
            _dbContext.SmartMockMatchingRules.Add(entity);
        }
    }

    public async Task SeedBuiltInRulesAsync(long mockServerId, long creatorUserId, long organizationId, CancellationToken ct = default)
    {
        // Check for org override before seeding
        var orgDefaults = await _dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId, ct);

        // Build a lookup of org-level built-in rule overrides
        Dictionary<(Domain.Enums.MatchingConditionType ConditionType, Domain.Enums.MatchingDataType DataType, string ConditionDetails), bool>? overrideLookup = null;
        // With no defaults row for the organization, overrideLookup stays null and every rule
        // keeps its built-in IsEnabled value.
        if (orgDefaults is not null)
        {
            var overrides = await _dbContext.OrgBuiltInRuleOverrides
                .Where(o => o.OrgDefaultsId == orgDefaults.Id)
                .AsNoTracking()
                .ToListAsync(ct);
            // An empty override list also leaves the lookup null, so the loop below skips the
            // dictionary entirely.
            if (overrides.Count > 0)
            {
                // Keys are the triple ConditionType, DataType, ConditionDetails; ToDictionary
                // throws ArgumentException if two overrides share the same triple.
                // ConditionDetails is compared with the default string comparer, so the match is
                // exact and case-sensitive.
                overrideLookup = overrides.ToDictionary(
                    o => (o.ConditionType, o.DataType, o.ConditionDetails),
                    o => o.IsEnabled);
            }
        }

        var builtInRules = BuiltInMatchingRules.GetAll();

        foreach (var ruleModel in builtInRules)
        {
            // An override replaces the default in either direction; e.g. a rule enabled by default
            // with an override of false is seeded disabled, and a rule disabled by default with an
            // override of true is seeded enabled.
            var isEnabled = ruleModel.IsEnabled;

            // Apply the org-level override for this built-in rule, if any
            if (overrideLookup is not null &&
                overrideLookup.TryGetValue((ruleModel.ConditionType, ruleModel.DataType, ruleModel.ConditionDetails), out var isOrgEnabled))
            {
                isEnabled = isOrgEnabled;
            }

            var entity = SmartMockMatchingRuleEntity.Create(
                mockServerId: mockServerId,
                dataType: ruleModel.DataType,
                conditionType: ruleModel.ConditionType,
                conditionDetails: ruleModel.ConditionDetails,
                caseSensitive: ruleModel.CaseSensitive,
                fakerType: ruleModel.FakerType,
                category: ruleModel.Category,
                remark: ruleModel.Remark,
                isBuiltIn: true,
                isEnabled: isEnabled,
                sortOrder: ruleModel.SortOrder);

            entity.SetCreated(creatorUserId);
            _dbContext.SmartMockMatchingRules.Add(entity);
        }
    }
}
