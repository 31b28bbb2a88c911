/*
 * Removes an organization's override for one style guide rule. The rule id must exist in the
 * registry. A missing organization config or a missing override for that rule ends the call
 * quietly, with nothing saved.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;

using Qualetro.Modules.ApiDesign.Application.Commands.ResetOrgStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;
public class ResetOrgStyleGuideRuleSeverityCommandHandler : ICommandHandler<ResetOrgStyleGuideRuleSeverityCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly StyleGuideRuleRegistry _registry;
    public ResetOrgStyleGuideRuleSeverityCommandHandler(ApiDesignDbContext dbContext, StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _registry = registry;
    }
    public async Task Handle(ResetOrgStyleGuideRuleSeverityCommand request, CancellationToken cancellationToken)
    {
        // The registry is checked before the database is read, so an unknown rule id throws even
        // when the organization has no config.
        if (_registry.GetRuleById(request.RuleId) == null)
        {
            throw new NotFoundException("Style guide rule '" + request.RuleId + "' not found.", "RULE_NOT_FOUND");
        }
        var config = await _dbContext.OrgStyleGuideConfigs.Include(c => c.RuleOverrides).FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);
        // With no config or no matching override there is nothing to reset, so the method returns
        // without calling SaveChanges.
        if (config == null) return;
        var orgRuleOverride = config.RuleOverrides.FirstOrDefault(o => o.RuleId == request.RuleId);
        if (orgRuleOverride == null) return;
        // The Include above loaded the overrides, which lets the lookup run in memory. Deleting
        // the override row is the entire reset, and the config's modified stamp is updated in the
        // same save.
        _dbContext.OrgStyleGuideRuleOverrides.Remove(orgRuleOverride);
        config.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
