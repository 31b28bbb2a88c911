/*
 * Sets or clears one style guide rule's severity and naming convention override for a project,
 * then returns that rule's combined view. The rule id is checked against the registry and the
 * request values are parsed before any database work, so an unknown rule ends the request without
 * writes. The project's config row is created and saved on first use. The override row is then
 * updated, deleted when it ends up empty, or added. After saving, the project and organization
 * configs are reloaded untracked and passed with the rule to the mapping that builds the result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectStyleGuideRuleSeverity;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handler for UpdateProjectStyleGuideRuleSeverityCommand.
/// </summary>
public class UpdateProjectStyleGuideRuleSeverityCommandHandler : ICommandHandler<UpdateProjectStyleGuideRuleSeverityCommand, ProjectStyleGuideRuleDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public UpdateProjectStyleGuideRuleSeverityCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _registry = registry;
    }

    public async Task<ProjectStyleGuideRuleDto> Handle(
        UpdateProjectStyleGuideRuleSeverityCommand request,
        CancellationToken cancellationToken)
    {
        // An unknown rule id ends the request with a NotFoundException carrying the RULE_NOT_FOUND
        // code.
        var rule = _registry.GetRuleById(request.RuleId) ??
            throw new NotFoundException($"Style guide rule '{request.RuleId}' not found.", "RULE_NOT_FOUND");

        var update = StyleGuideOverrideUpdate.Parse(rule, request.Severity, request.NamingConvention);

        // The returned internal id is the key used to find the project's style guide config below.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // RuleOverrides must be included, because the override lookup below searches this loaded
        // collection rather than querying the database.
        var config = await _dbContext
            .ProjectStyleGuideConfigs
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.ProjectId == projectId, cancellationToken);

        if (config is null)
        {
            // The default config is saved at once, before any new override is attached to it
            // through config.Id.
            config = ProjectStyleGuideConfig.CreateDefault(projectId);
            config.SetCreated(request.ModifierUserId);
            _dbContext.ProjectStyleGuideConfigs.Add(config);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        var ruleOverride = config.RuleOverrides.FirstOrDefault(o => o.RuleId == request.RuleId);

        if (ruleOverride is not null)
        {
            if (update.SeverityTouched)
            {
                ruleOverride.UpdateSeverity(update.Severity);
            }

            if (update.ConventionTouched)
            {
                ruleOverride.UpdateNamingConvention(update.Convention);
            }

            // When IsEmpty reports that the row has nothing left to override, the row is deleted
            // instead of being marked modified.
            if (ruleOverride.IsEmpty)
            {
                _dbContext.ProjectStyleGuideRuleOverrides.Remove(ruleOverride);
            }
            else
            {
                ruleOverride.SetModified(request.ModifierUserId);
            }
        }
        else if (!update.IsNoOpForMissingRow)
        {
            // This branch runs only when no row exists and the update is not a no-op for a missing
            // row. For example, clearing a setting on a rule with no override writes nothing.
            var newOverride = ProjectStyleGuideRuleOverride.Create(
                config.Id,
                request.RuleId,
                update.Severity,
                update.Convention);
            newOverride.SetCreated(request.ModifierUserId);
            _dbContext.ProjectStyleGuideRuleOverrides.Add(newOverride);
        }

        // The config is marked modified and saved even when no override changed.
        config.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The config is reloaded without tracking so that the result reflects the saved state,
        // including removed overrides.
        config = await _dbContext
            .ProjectStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.ProjectId == projectId, cancellationToken);

        // The organization config may be null when none exists, and it is passed to the mapping as
        // it is.
        var orgConfig = await _dbContext
            .OrgStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(
                c => c.OrganizationId == request.OrganizationId, cancellationToken);

        return ProjectStyleGuideRuleMapping.ToDto(rule, orgConfig, config);
    }
}
