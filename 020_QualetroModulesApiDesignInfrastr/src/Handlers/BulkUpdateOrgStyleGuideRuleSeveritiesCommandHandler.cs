/*
 * Sets organization-wide severity overrides for style guide rules in one request and returns the
 * resulting rule settings. Every entry is checked against the rule registry and the severity enum
 * before the database is touched, so one bad entry rejects the whole batch. The organization's
 * config is created on first use. Each rule's override is then updated or added, and the response
 * is built from the config's overrides after saving.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkUpdateOrgStyleGuideRuleSeverities;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class BulkUpdateOrgStyleGuideRuleSeveritiesCommandHandler : ICommandHandler<BulkUpdateOrgStyleGuideRuleSeveritiesCommand, IReadOnlyList<OrgStyleGuideRuleDto>>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public BulkUpdateOrgStyleGuideRuleSeveritiesCommandHandler(
        ApiDesignDbContext dbContext,
        StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _registry = registry;
    }

    public async Task<IReadOnlyList<OrgStyleGuideRuleDto>> Handle(
        BulkUpdateOrgStyleGuideRuleSeveritiesCommand request,
        CancellationToken cancellationToken)
    {
        // An empty batch returns at once without creating a config.
        if (request.Rules.Count == 0)
        {
            return Array.Empty<OrgStyleGuideRuleDto>();
        }

        var parsedUpdates = new List<(string RuleId, IStyleGuideRule Rule, RuleSeverity Severity)>();
        var invalidIds = new List<string>();
        var invalidSeverities = new List<string>();

        // Errors are gathered rather than thrown at the first bad entry, so one response names
        // every bad entry. For an entry with unknown rule x and severity "loud", x lands in both
        // lists, but the unknown-ID error wins because it is checked first.
        foreach (var update in request.Rules)
        {
            var rule = _registry.GetRuleById(update.RuleId);
            if (rule is null)
            {
                invalidIds.Add(update.RuleId);
            }

            // Parsing ignores case, so "Warning" and "warning" give the same severity.
            if (!Enum.TryParse<RuleSeverity>(update.Severity, true, out var severity))
            {
                invalidSeverities.Add($"{update.RuleId}: {update.Severity}");
            }
            else if (rule is not null)
            {
                parsedUpdates.Add((update.RuleId, rule, severity));
            }
        }

        if (invalidIds.Count > 0)
        {
            throw new ValidationException($"Unknown rule IDs: {string.Join(", ", invalidIds)}", "INVALID_RULE_IDS");
        }

        if (invalidSeverities.Count > 0)
        {
            throw new ValidationException($"Invalid severities: {string.Join(", ", invalidSeverities)}. Valid values: off, info, warning, error.", "INVALID_SEVERITIES");
        }

        var config = await _dbContext.OrgStyleGuideConfigs
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        // The new config is saved at once, before any override is created with config.Id.
        if (config is null)
        {
            config = OrgStyleGuideConfig.CreateDefault(request.OrganizationId);
            config.SetCreated(request.ModifierUserId);
            _dbContext.OrgStyleGuideConfigs.Add(config);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        foreach (var (ruleId, _, severity) in parsedUpdates)
        {
            var existingOverride = config.RuleOverrides.FirstOrDefault(o => o.RuleId == ruleId);

            if (existingOverride is not null)
            {
                existingOverride.UpdateSeverity(severity);
                existingOverride.SetModified(request.ModifierUserId);
            }
            else
            {
                var newOverride = OrgStyleGuideRuleOverride.Create(config.Id, ruleId, severity);
                newOverride.SetCreated(request.ModifierUserId);
                _dbContext.OrgStyleGuideRuleOverrides.Add(newOverride);
            }
        }

        config.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The maps cover every override in the config, not only this batch, yet the result has one
        // DTO per valid entry, in request order. ToDictionary throws if two overrides share a
        // RuleId.
        var allOverrides = config.RuleOverrides.Where(o => o.Severity.HasValue).ToDictionary(o => o.RuleId, o => o.Severity!.Value);
        var allConventionOverrides = config.RuleOverrides.Where(o => o.NamingConvention.HasValue).ToDictionary(o => o.RuleId, o => o.NamingConvention!.Value);

        return parsedUpdates
            .Select(u => OrgStyleGuideRuleMapping.ToDto(u.Rule, allOverrides, allConventionOverrides))
            .ToList();
    }
}
