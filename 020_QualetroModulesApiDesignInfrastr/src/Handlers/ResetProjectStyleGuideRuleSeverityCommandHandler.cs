/*
 * Removes a project's stored severity override for one style guide rule. The rule id is first
 * checked against the registry, and the project's internal id is resolved from its public id and
 * organization. The project's config is then loaded with its overrides, and the matching override
 * is deleted. If there is no config or no override, the handler returns without writing.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.ResetProjectStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ResetProjectStyleGuideRuleSeverityCommandHandler : ICommandHandler<ResetProjectStyleGuideRuleSeverityCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public ResetProjectStyleGuideRuleSeverityCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _registry = registry;
    }

    public async Task Handle(ResetProjectStyleGuideRuleSeverityCommand request, CancellationToken cancellationToken)
    {
        // An unknown rule id throws before any database query, even when no override would exist.
        if (_registry.GetRuleById(request.RuleId) is null)
        {
            throw new NotFoundException($"Style guide rule '{request.RuleId}' not found.", "RULE_NOT_FOUND");
        }

        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var config = await _dbContext.ProjectStyleGuideConfigs
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.ProjectId == projectId, cancellationToken);

        // A project without a config has nothing to reset.
        if (config is null)
            return;

        var ruleOverride = config.RuleOverrides.FirstOrDefault(o => o.RuleId == request.RuleId);
        if (ruleOverride is null)
            return;

        _dbContext.ProjectStyleGuideRuleOverrides.Remove(ruleOverride);
        // Marking the config modified before the single save commits the removal and the modifier
        // together.
        config.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
