/*
 * Reads enabled, non-deleted matching rules for one mock server and for its organization and
 * returns them as domain models in one list. Project and organization rules come from two separate
 * no-tracking queries. The result puts project custom rules first, then organization rules, then
 * project built-in rules, and each group is ordered by ConditionType and then SortOrder.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Provides built-in and org-scoped smart matching rules for a project's mock server.
/// This provider is a pure read layer — no seeding at runtime.
/// </summary>
public class SmartMockRuleProvider : ISmartMockRuleProvider
{
    private readonly MockServerDbContext _dbContext;

    public SmartMockRuleProvider(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<SmartMockMatchingRule>> GetRulesForMockServerAsync(
        long mockServerId,
        long organizationId,
        bool builtInMatchingEnabled = true,
        CancellationToken ct = default)
    {
        // Project-level rules
        var projectRulesQuery = _dbContext.SmartMockMatchingRules
            .Where(r => r.MockServerId == mockServerId && r.IsEnabled && !r.IsDeleted);

        // When built-in matching is off, built-in rows are filtered out in the query, so the final
        // built-in group is empty.
        if (!builtInMatchingEnabled)
        {
            projectRulesQuery = projectRulesQuery.Where(r => !r.IsBuiltIn);
        }

        // Ordering by IsBuiltIn puts false before true; the later split filters each group
        // separately, and filtering keeps the ConditionType and SortOrder order within each group.
        var projectEntities = await projectRulesQuery
            .OrderBy(r => r.IsBuiltIn)
            .ThenBy(r => r.ConditionType)
            .ThenBy(r => r.SortOrder)
            .AsNoTracking()
            .ToListAsync(ct);

        // Org-level shared rules
        var orgEntities = await _dbContext.OrgSmartMockMatchingRules
            .Where(r => r.OrganizationId == organizationId && r.IsEnabled && !r.IsDeleted)
            .OrderBy(r => r.ConditionType)
            .ThenBy(r => r.SortOrder)
            .AsNoTracking()
            .ToListAsync(ct);

        // Combine: custom rules → org rules → built-in rules
        var result = projectEntities
            .Where(e => !e.IsBuiltIn)
            .Select(e => e.ToModel())
            .Concat(orgEntities.Select(e => e.ToModel()))
            .Concat(projectEntities.Where(e => e.IsBuiltIn).Select(e => e.ToModel()))
            .ToList();

        // An unknown server or organization yields empty groups rather than an error, so the
        // result can be an empty read-only list.
        return result.AsReadOnly();
    }
}
