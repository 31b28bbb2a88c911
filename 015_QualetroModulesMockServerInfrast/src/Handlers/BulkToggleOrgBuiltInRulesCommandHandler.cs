/*
 * Applies a batch of enable and disable choices for an organization's built-in matching rules,
 * storing only the choices that differ from the catalog's default. Every requested rule is checked
 * against the in-memory catalog before any database work, so one unknown key fails the whole batch
 * with nothing written, and an empty batch returns at once. The organization's defaults row is
 * then loaded or created, its existing overrides are indexed by the same three-part key, and each
 * toggle adds, updates or removes an override. All override changes are committed by one final
 * save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.BulkToggleOrgBuiltInRules;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Two-phase handler: validates all items first (phase 1), then mutates all (phase 2).
/// </summary>
public class BulkToggleOrgBuiltInRulesCommandHandler
    : ICommandHandler<BulkToggleOrgBuiltInRulesCommand>
{
    private readonly MockServerDbContext _dbContext;

    public BulkToggleOrgBuiltInRulesCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(BulkToggleOrgBuiltInRulesCommand request, CancellationToken cancellationToken)
    {
        if (request.Rules.Count == 0)
            return;

        // Phase 1: Validate ALL items first against the hardcoded catalog (IN-MEMORY)
        var catalog = BuiltInMatchingRules.GetAll();
        // Keyed by the (ConditionType, DataType, ConditionDetails) tuple that both phases and the
        // override index share; ToDictionary throws if two catalog entries share a key.
        var catalogLookup = catalog.ToDictionary(
            r => (r.ConditionType, r.DataType, r.ConditionDetails));

        foreach (var toggle in request.Rules)
        {
            if (!catalogLookup.ContainsKey((toggle.ConditionType, toggle.DataType, toggle.ConditionDetails)))
                throw new NotFoundException($"Built-in rule not found: {BuiltInRuleKeyHelper.GenerateKey(toggle.ConditionType, toggle.DataType, toggle.ConditionDetails)}");
        }

        // Resolve defaults (with race condition handling)
        var defaults = await _dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);

        // A missing row is inserted and saved at once because new overrides need its Id. If that
        // save fails, the unsaved entity is detached so the final save does not try to insert it
        // again, and the stored row is read instead; FirstAsync throws if there is still none.
        if (defaults is null)
        {
            defaults = OrgMockServerDefaults.CreateDefault(request.OrganizationId);
            defaults.SetCreated(request.ModifierUserId);
            _dbContext.OrgMockServerDefaults.Add(defaults);

            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                _dbContext.Entry(defaults).State = EntityState.Detached;
                defaults = await _dbContext.OrgMockServerDefaults
                    .FirstAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);
            }
        }

        // Load existing overrides for bulk items
        var existingOverrides = await _dbContext.OrgBuiltInRuleOverrides
            .Where(o => o.OrgDefaultsId == defaults.Id)
            .ToListAsync(cancellationToken);

        var overrideLookup = existingOverrides.ToDictionary(
            o => (o.ConditionType, o.DataType, o.ConditionDetails));

        // Phase 2: Process toggles (override-first pattern)
        foreach (var toggle in request.Rules)
        {
            var catalogRule = catalogLookup[(toggle.ConditionType, toggle.DataType, toggle.ConditionDetails)];
            // Example: a catalog rule enabled by default and toggled to false gets an override
            // holding false; a later toggle back to true matches the default and deletes that
            // override.
            var matchesDefault = toggle.IsEnabled == catalogRule.IsEnabled;

            overrideLookup.TryGetValue((toggle.ConditionType, toggle.DataType, toggle.ConditionDetails), out var existing);

            if (matchesDefault)
            {
                if (existing is not null)
                {
                    _dbContext.OrgBuiltInRuleOverrides.Remove(existing);
                    // The lookup is kept in step with the change tracker so a key repeated later
                    // in the same request sees this removal, or the override added below, instead
                    // of stale data.
                    overrideLookup.Remove((toggle.ConditionType, toggle.DataType, toggle.ConditionDetails));
                }
            }
            else
            {
                if (existing is not null)
                {
                    existing.SetEnabled(toggle.IsEnabled);
                    existing.SetModified(request.ModifierUserId);
                }
                else
                {
                    var newOverride = OrgBuiltInRuleOverride.Create(
                        defaults.Id,
                        toggle.ConditionType,
                        toggle.DataType,
                        toggle.ConditionDetails,
                        toggle.IsEnabled);
                    newOverride.SetCreated(request.ModifierUserId);
                    _dbContext.OrgBuiltInRuleOverrides.Add(newOverride);
                    overrideLookup[(toggle.ConditionType, toggle.DataType, toggle.ConditionDetails)] = newOverride;
                }
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
