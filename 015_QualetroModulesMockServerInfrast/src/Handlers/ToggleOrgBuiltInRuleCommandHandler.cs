/*
 * Switches one built-in matching rule on or off for an organization by storing only departures
 * from the static catalog. The rule must first exist in the catalog under its condition type, data
 * type and details. The organization's defaults record is then fetched or created, because
 * overrides point at its Id. Finally an override row is removed, changed or added, so that one
 * exists only when the requested state differs from the catalog's IsEnabled.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.ToggleOrgBuiltInRule;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class ToggleOrgBuiltInRuleCommandHandler : ICommandHandler<ToggleOrgBuiltInRuleCommand>
{
    private readonly MockServerDbContext _dbContext;

    public ToggleOrgBuiltInRuleCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ToggleOrgBuiltInRuleCommand request, CancellationToken cancellationToken)
    {
        // 1. Validate the rule exists in the static catalog
        var catalogRule = BuiltInMatchingRules.GetAll().FirstOrDefault(r =>
            r.ConditionType == request.ConditionType &&
            r.DataType == request.DataType &&
            r.ConditionDetails == request.ConditionDetails);

        // An unknown combination stops here, with the rule's generated key in the message, before
        // any database access.
        if (catalogRule is null)
        {
            throw new NotFoundException(
                $"Built-in rule not found: {BuiltInRuleKeyHelper.GenerateKey(request.ConditionType, request.DataType, request.ConditionDetails)}");
        }

        // 2. Get-or-create org defaults
        var defaults = await _dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);

        if (defaults is null)
        {
            // A new defaults record is saved on its own, so that losing a race with a concurrent
            // request is caught right here rather than at the final save.
            defaults = OrgMockServerDefaults.CreateDefault(request.OrganizationId);
            defaults.SetCreated(request.ModifierUserId);
            _dbContext.OrgMockServerDefaults.Add(defaults);

            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                // Unique filtered index violation — another request created the record first.
                _dbContext.Entry(defaults).State = EntityState.Detached;

                // The record is expected to exist now, so FirstAsync is used and throws if it
                // still cannot be found.
                defaults = await _dbContext.OrgMockServerDefaults
                    .FirstAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);
            }
        }

        // 3. Find existing override for this rule
        var existingOverride = await _dbContext.OrgBuiltInRuleOverrides
            .FirstOrDefaultAsync(o =>
                o.OrgDefaultsId == defaults.Id &&
                o.ConditionType == request.ConditionType &&
                o.DataType == request.DataType &&
                o.ConditionDetails == request.ConditionDetails, cancellationToken);

        // 4. Toggle logic
        if (request.IsEnabled == catalogRule.IsEnabled)
        {
            // Toggling back to default — remove the override
            if (existingOverride is not null)
            {
                // Example: the catalog's IsEnabled is true, so a request for false adds an
                // override holding false. A later request for true lands here and deletes that
                // override, and the rule follows the catalog again. If no override is present,
                // nothing changes.
                _dbContext.OrgBuiltInRuleOverrides.Remove(existingOverride);
            }
        }
        else if (existingOverride is not null)
        {
            // Update existing override
            existingOverride.SetEnabled(request.IsEnabled);
            existingOverride.SetModified(request.ModifierUserId);
        }
        else
        {
            // Create new override
            var newOverride = OrgBuiltInRuleOverride.Create(
                defaults.Id,
                request.ConditionType,
                request.DataType,
                request.ConditionDetails,
                request.IsEnabled);
            newOverride.SetCreated(request.ModifierUserId);
            _dbContext.OrgBuiltInRuleOverrides.Add(newOverride);
        }

        // One save commits whichever branch ran; when nothing changed, it writes nothing.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
