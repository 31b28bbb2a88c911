/*
 * Sets or clears one organization's override of a style guide rule's severity and naming
 * convention, then returns the rule with that organization's current overrides. The rule id is
 * checked against the registry, and the requested values are parsed, before the database is read.
 * A missing organization config is created and saved first. The matching override row is then
 * updated, deleted or created. The working list of rows is edited alongside the context, so the
 * returned DTO reflects these changes without a second query.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateOrgStyleGuideRuleSeverityCommandHandler : ICommandHandler<UpdateOrgStyleGuideRuleSeverityCommand, OrgStyleGuideRuleDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public UpdateOrgStyleGuideRuleSeverityCommandHandler(ApiDesignDbContext dbContext, StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _registry = registry;
    }

    public async Task<OrgStyleGuideRuleDto> Handle(UpdateOrgStyleGuideRuleSeverityCommand request, CancellationToken cancellationToken)
    {
        // An unknown rule id throws NotFoundException with code RULE_NOT_FOUND, and nothing has
        // been written yet at that point.
        var rule = _registry.GetRuleById(request.RuleId)
            ?? throw new NotFoundException($"Style guide rule '{request.RuleId}' not found.", "RULE_NOT_FOUND");

        var update = StyleGuideOverrideUpdate.Parse(rule, request.Severity, request.NamingConvention);

        var config = await _dbContext.OrgStyleGuideConfigs
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        // The default config is saved at once, before any override row is built with config.Id
        // further down.
        if (config is null)
        {
            config = OrgStyleGuideConfig.CreateDefault(request.OrganizationId);
            config.SetCreated(request.ModifierUserId);
            _dbContext.OrgStyleGuideConfigs.Add(config);

            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // Rows are removed from or added to this copy as the context is changed, so the
        // dictionaries built after saving match what was stored.
        var rows = config.RuleOverrides.ToList();
        var existing = rows.FirstOrDefault(o => o.RuleId == request.RuleId);

        if (existing is not null)
        {
            if (update.SeverityTouched)
            {
                existing.UpdateSeverity(update.Severity);
            }

            if (update.ConventionTouched)
            {
                existing.UpdateNamingConvention(update.Convention);
            }

            // A row left with no values after the update is deleted rather than kept.
            if (existing.IsEmpty)
            {
                _dbContext.OrgStyleGuideRuleOverrides.Remove(existing);
                rows.Remove(existing);
            }
            else
            {
                existing.SetModified(request.ModifierUserId);
            }
        }
        else if (!update.IsNoOpForMissingRow)
        {
            var created = OrgStyleGuideRuleOverride.Create(
                config.Id,
                request.RuleId,
                update.Severity,
                update.Convention);
            created.SetCreated(request.ModifierUserId);
            _dbContext.OrgStyleGuideRuleOverrides.Add(created);
            rows.Add(created);
        }

        config.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Each row goes into whichever dictionary has a value set. A row with severity set and
        // convention null appears only in the severity map. A repeated RuleId would make
        // ToDictionary throw.
        var severityOverrides = rows
            .Where(o => o.Severity.HasValue)
            .ToDictionary(o => o.RuleId, o => o.Severity!.Value);
        var conventionOverrides = rows
            .Where(o => o.NamingConvention.HasValue)
            .ToDictionary(o => o.RuleId, o => o.NamingConvention!.Value);
        return OrgStyleGuideRuleMapping.ToDto(rule, severityOverrides, conventionOverrides);
    }
}
